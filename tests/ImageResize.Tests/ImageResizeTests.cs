/*
 * Run the built ImageResize.exe as a separate process against a generated XML list, then inspect
 * the files it leaves. Each test instance works in its own random temp folder, created in the
 * constructor and deleted recursively in Dispose. Source pictures are solid red BMPs. A red centre
 * pixel and transparent pixels at given points therefore show where the picture was drawn.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace CalvaNix.Tests
{
    public class ImageResizeTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ImageResizeTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ResizesEachListedPictureToFitCentredWithTransparentBands()
        {
            string wide = Picture("wide.bmp", 400, 200);
            string tall = Picture("tall.bmp", 200, 400);
            string same = Picture("same.bmp", 300, 150);

            Assert.Equal(0, Run(Row(wide, 100, 100, "true") + Row(tall, 100, 100, "true") + Row(same, 100, 50, "true")));

            // The wide picture is drawn at y 25 to 74, so rows 0 and 99 of column 50 fall in the
            // transparent bands.
            AssertResized(wide, 100, 100, new Point(50, 0), new Point(50, 99));
            // The tall picture is drawn at x 25 to 74, so columns 0 and 99 of row 50 are
            // transparent.
            AssertResized(tall, 100, 100, new Point(0, 50), new Point(99, 50));
            // The ratios match, so no band points are checked.
            AssertResized(same, 100, 50);
        }

        [Fact]
        public void PassesOverRowsNotPreservingAspectAndMissingFiles()
        {
            string kept = Picture("kept.bmp", 40, 20);
            string missing = Path.Combine(folder, "missing.bmp");
            byte[] before = File.ReadAllBytes(kept);

            Assert.Equal(0, Run(Row(kept, 10, 10, "false") + Row(missing, 10, 10, "true")));

            // A "false" row must leave the file byte-for-byte unchanged.
            Assert.Equal(before, File.ReadAllBytes(kept));
            // A listed file that does not exist must not be created.
            Assert.False(File.Exists(missing));
        }

        private static void AssertResized(string path, int width, int height, params Point[] transparent)
        {
            using (Bitmap resized = new Bitmap(path))
            {
                // The file keeps its .bmp name, but its content must now be PNG.
                Assert.Equal(ImageFormat.Png, resized.RawFormat);
                Assert.Equal(new Size(width, height), resized.Size);
                Assert.Equal(Color.Red.ToArgb(), resized.GetPixel(width / 2, height / 2).ToArgb());
                foreach (Point band in transparent)
                {
                    Assert.Equal(0, resized.GetPixel(band.X, band.Y).A);
                }
            }
        }

        private string Picture(string name, int width, int height)
        {
            string path = Path.Combine(folder, name);
            using (Bitmap picture = new Bitmap(width, height))
            {
                using (Graphics gfx = Graphics.FromImage(picture))
                {
                    gfx.Clear(Color.Red);
                }
                picture.Save(path, ImageFormat.Bmp);
            }
            return path;
        }

        private static string Row(string name, int width, int height, string preserveAspect)
        {
            // The element names match the columns the program reads from the Image table.
            return string.Format("<Image><Name>{0}</Name><Width>{1}</Width><Height>{2}</Height><PreserveAspect>{3}</PreserveAspect></Image>", name, width, height, preserveAspect);
        }

        private int Run(string rows)
        {
            string list = Path.Combine(folder, "list.xml");
            File.WriteAllText(list, "<Images>" + rows + "</Images>");
            // Quoting keeps a temp path with spaces as one argument; the exe is expected beside
            // the test assembly.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImageResize.exe"), "\"" + list + "\"");
            // Starts the exe directly rather than through the shell.
            start.UseShellExecute = false;
            using (Process program = Process.Start(start))
            {
                program.WaitForExit();
                return program.ExitCode;
            }
        }
    }
}
