/*
 * Runs the example program end to end. Given a font, two texts and an output path, it must write a
 * TSPL job with both ribbon sides inked, and it must return fixed exit codes when it fails.
 */
using System.Text;
using Renvino.RibbonExample;

namespace Renvino.Tests;

public class ExampleTests
{
    [Fact]
    public void Example_WritesACombinedTsplJobWithBothSidesInked()
    {
        // A unique temporary path keeps runs apart, and the finally block deletes the file even
        // when an assertion fails.
        var output = Path.Combine(Path.GetTempPath(), $"renvino-{Guid.NewGuid():N}.tspl");
        try
        {
            Assert.Equal(0, Program.Main([UnBatang.FontPath, "<주식회사> 플로랩", "祝開業", output]));

            var bytes = File.ReadAllBytes(output);
            // Latin1 maps each byte to one character, so a text index is also a byte offset into
            // the file.
            var text = Encoding.Latin1.GetString(bytes);
            Assert.StartsWith("SIZE 38.0 mm,", text);
            Assert.Contains("BAR 0,", text);
            Assert.EndsWith("PRINT 1,1\r\nFEED 24\r\n", text);
            // The second bitmap starts at y 20 + 2797 = 2817, so the two sides follow each other
            // on the feed axis. Each row is 38 bytes, which is 304 dots.
            var bitmaps = new[] { "BITMAP 0,20,38,2797,0,", "BITMAP 0,2817,38,2797,0," }.Select(header => text.IndexOf(header, StringComparison.Ordinal) + header.Length).ToArray();
            // WhiteOneBlackZero: a glyph's dots are 0 bits among the white 0xFF bytes.
            Assert.All(bitmaps, start => Assert.Contains(bytes.Skip(start).Take(38 * 2797), value => value != 0xff));
        }
        finally
        {
            File.Delete(output);
        }
    }

    [Fact]
    public void Example_EndsWithTheCodesMessageOnAMistake()
    {
        var notAFont = Path.GetTempFileName();
        File.WriteAllText(notAFont, "not a font");
        // A missing font path and a file that is not a font both give exit code 1, while no
        // arguments at all gives 2.
        Assert.Equal(1, Program.Main(["/nonexistent/font.ttf", "가", "나", notAFont]));
        Assert.Equal(1, Program.Main([notAFont, "가", "나", notAFont]));
        File.Delete(notAFont);
        Assert.Equal(2, Program.Main([]));
    }
}
