/*
 * Drives Program.Build with command-line style argument arrays and checks its exit code and the
 * .ico it leaves, then runs SelfTest with console output captured to check its report. Each build
 * test writes the SVG below into a temporary file and names the output by swapping its extension.
 */
using System.Text.RegularExpressions;
using Lorledor.Ico.Formats;

using static Lorledor.Ico.Tests.Window;

namespace Lorledor.Ico.Tests;

public class ProgramTests
{
    /// <summary>
    /// One solid rectangle inset by 2 in a 32 by 32 viewBox, so every rendered size has content.
    /// </summary>
    const string Svg = "<svg viewBox=\"0 0 32 32\"><rect x=\"2\" y=\"2\" width=\"28\" height=\"28\" fill=\"#2060c0\"/></svg>";

    [Fact]
    public void BuildMakesAnIconFromAnSvg()
    {
        var svg = Temp("mark.svg");
        File.WriteAllText(svg, Svg);
        var ico = Path.ChangeExtension(svg, ".ico");
        Assert.Equal(0, Program.Build(["--build", svg, "--out", ico, "--sizes", "256,32,16"]));
        var read = IcoFile.Read(ico);
        // Widths are sorted before comparing, so the check holds whatever order the images are
        // stored in.
        Assert.Equal([256, 32, 16], read.Images.Select(i => i.Width).OrderByDescending(w => w));
        // Only the 256 px image is checked for PNG-compressed data.
        Assert.True(read.Images.Single(i => i.Width == 256).Png);
    }

    [Theory]
    [InlineData("--sizes", "300")]
    [InlineData("--what", "x")]
    public void BuildRefusesABadArgument(string flag, string value)
    {
        var svg = Temp("mark.svg");
        File.WriteAllText(svg, Svg);
        var ico = Path.ChangeExtension(svg, ".ico");
        // A size of 300 and an unknown flag must both give a non-zero code before anything is
        // written, so no .ico appears.
        Assert.NotEqual(0, Program.Build(["--build", svg, "--out", ico, flag, value]));
        Assert.False(File.Exists(ico));
    }

    [Fact]
    public void BuildReportsAnInputItCannotRead()
    {
        var png = Temp("broken.png");
        File.WriteAllText(png, "not a picture");
        // Exit code 2 is asserted for an input that exists but cannot be decoded, while the
        // argument errors above only need to be non-zero.
        Assert.Equal(2, Program.Build(["--build", png, "--out", Path.ChangeExtension(png, ".ico")]));
    }

    [Fact]
    public void SelfTestRunsEverySection()
    {
        var output = new StringWriter();
        // Console.Out is swapped for a StringWriter and restored in finally, so a throwing
        // self-test does not leave later tests writing into it.
        var was = Console.Out;
        Console.SetOut(output);
        try
        {
            Program.TestRun = true;
            SelfTest.Run();
        }
        finally { Console.SetOut(was); }
        var text = output.ToString();
        Assert.Contains("Image Library: every icon renders and generates", text);
        // Multiline makes ^ and $ match on each line; \r? allows a Windows line ending, since $
        // matches only before \n.
        Assert.Matches(new Regex(@"^\d+ passed, \d+ failed\r?$", RegexOptions.Multiline), text);
    }
}
