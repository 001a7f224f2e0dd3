/*
 * Reads an XML list of pictures, whose path is the first command-line argument, into a DataSet.
 * For each Image row whose file exists and whose PreserveAspect is "true", it loads the picture
 * and fits it into the row's Width by Height box, then rewrites the file as PNG under the same
 * name. ResizeImage(Image) copies the picture into a Bitmap and passes it to the Bitmap overload.
 * That overload centres the scaled picture on a transparent canvas without changing its aspect
 * ratio.
 */
using System;
using System.Data;
using System.Xml;
using System.CodeDom;
using System.Xml.XPath;
using System.IO;
using System.Data.Odbc;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;

namespace CalvaNix
{
    static class Module1
    {
        [STAThread]
        public static void Main()
        {
            string[] args = Environment.GetCommandLineArgs();
            string FileName = "";
            Image original;
            Bitmap resized;

            // ReadXml builds tables from element names, so each Image element becomes a row with
            // Name, Width, Height and PreserveAspect columns.
            DataSet ds = new DataSet();

            // GetCommandLineArgs puts the program path at index 0, so the list path is at index 1.
            FileName = args[1];
            XmlReader xrdr = XmlReader.Create(FileName, new XmlReaderSettings());

            ds.ReadXml(xrdr);
            xrdr.Close();
            for (int i = 0; i <= ds.Tables["image"].Rows.Count - 1; i++)
            {
                // Only the exact lowercase text "true" qualifies; all other rows leave their files
                // untouched.
                if (ds.Tables["Image"].Rows[i]["Name"] != null && File.Exists(ds.Tables["Image"].Rows[i]["Name"].ToString()) & ds.Tables["Image"].Rows[i]["PreserveAspect"].ToString() == "true" )
                {
                   original = Image.FromFile(ds.Tables["Image"].Rows[i]["Name"].ToString());
                    int width = Convert.ToInt32(ds.Tables["Image"].Rows[i]["Width"]);
                   int height = Convert.ToInt32(ds.Tables["Image"].Rows[i]["Height"]);
                   resized = Module1.ResizeImage(original, width, height);
                   // Image.FromFile keeps the file locked, so it is released here before the
                   // delete and move below.
                   original.Dispose();
                   try
                    {
                        // The PNG is written to a ".tmp" sibling first, and only then replaces the
                        // original.
                        using (FileStream png = File.Create(ds.Tables["Image"].Rows[i]["Name"].ToString() + ".tmp"))
                        {
                            resized.Save(png, ImageFormat.Png);
                        }
                        File.Delete(ds.Tables["Image"].Rows[i]["Name"].ToString());
                        File.Move(ds.Tables["Image"].Rows[i]["Name"].ToString() + ".tmp", ds.Tables["Image"].Rows[i]["Name"].ToString());
                    }
                    catch (IOException)
                    {
                        
                    }
                    // The resized bitmap is also released after an IOException has been caught.
                    resized.Dispose();

                }
                
            }


        }
        
        public static Bitmap ResizeImage(Image SourceImage, int TargetWidth, int TargetHeight)
        {

            // The copy is only needed while drawing, because the overload returns a separate new
            // bitmap.
            using (Bitmap bmSource = new Bitmap(SourceImage))
            {
                return ResizeImage(bmSource, TargetWidth, TargetHeight);
            }

        }

        public static Bitmap ResizeImage(Bitmap bmSource, Int32 TargetWidth, Int32 TargetHeight)
        {
            // A new 32bpp ARGB bitmap starts fully transparent, so areas the drawing leaves
            // uncovered stay transparent.
            Bitmap bmDest = new Bitmap(TargetWidth, TargetHeight, PixelFormat.Format32bppArgb);
            Double nSourceAspectRatio = (double)bmSource.Width / bmSource.Height;
            Double nDestAspectRatio = (double)bmDest.Width / bmDest.Height;

            Int32 nDestX = 0;
            Int32 nDestY = 0;
            Int32 nDestWidth = bmDest.Width;
            Int32 nDestHeight = bmDest.Height;

            // Equal ratios fill the whole canvas, for example 300x150 into 100x50, which are both
            // 2.0.
            if (nDestAspectRatio == nSourceAspectRatio)
            {
            }
            else if (nDestAspectRatio > nSourceAspectRatio)
            {
                // A source that is narrower than the box is fitted to the full height: 200x400
                // (0.5) into 100x100 gives width floor(0.5*100)=50 and x floor(50/2)=25.
                nDestWidth = Convert.ToInt32(Math.Floor(nSourceAspectRatio * nDestHeight));
                nDestX = Convert.ToInt32(Math.Floor((bmDest.Width - nDestWidth) / 2.0));
            }
            else
            {
                // A source that is wider than the box is fitted to the full width: 400x200 (2.0)
                // into 100x100 gives height floor(100/2)=50 and y 25.
                nDestHeight = Convert.ToInt32(Math.Floor(1 / nSourceAspectRatio * nDestWidth));
                nDestY = Convert.ToInt32(Math.Floor((bmDest.Height - nDestHeight) / 2.0));
            }

            using (Graphics gfx = Graphics.FromImage(bmDest))
            {
                gfx.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                gfx.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                gfx.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                // Scales the whole source into the computed rectangle.
                gfx.DrawImage(bmSource, nDestX, nDestY, nDestWidth, nDestHeight);
            }

            return bmDest;
        }
    }
}
