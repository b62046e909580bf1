/*
 * Tests drive ScaleCS300 over a real serial link. ScaleLine starts socat to make a linked pty
 * pair, runs the stub scale program on one end with a fixed weight in grams, and opens a
 * SerialPort on the other. Tests then compare the returned weights, the thrown messages, or the
 * records the stub prints on its standard output. Two tests need no link: one calls the private
 * CalculateCheckSum by reflection, and the other uses a port that is never opened.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Reflection;
using Xunit;

namespace ZALVOLOR.CS300Communication.Tests;

// ScaleCS300 on one end of a socat pty pair, the scale's stand-in (stubs/Scale) on the other.
// There is no licence here, so every price the scale gets is a random one.
sealed class ScaleLine : IDisposable
{
    /// <summary>
    /// socat holds the pty pair and scale is the stub process; Dispose kills both.
    /// </summary>
    private readonly Process socat, scale;
    public ScaleCS300 Scale { get; }

    /// <summary>
    /// grams is the weight the stub reports, and checkSum passes --checksum so the stub asks for a
    /// checksum first.
    /// </summary>
    public ScaleLine(int grams, bool checkSum = false)
    {
        string folder = Directory.CreateTempSubdirectory("cs300-").FullName;
        string pos = Path.Combine(folder, "pos"), scalePort = Path.Combine(folder, "scale");
        socat = Process.Start("socat", $"pty,raw,echo=0,link={pos} pty,raw,echo=0,link={scalePort}")!;
        while (!File.Exists(pos) || !File.Exists(scalePort)) Thread.Sleep(20);
        string args = $"\"{Path.Combine(AppContext.BaseDirectory, "Scale.dll")}\" \"{scalePort}\" {grams}" + (checkSum ? " --checksum" : "");
        scale = Process.Start(new ProcessStartInfo("dotnet", args) { RedirectStandardOutput = true })!;
        scale.StandardOutput.ReadLine(); // the stand-in has the port open
        // The 2000 ms ReadTimeout makes an unanswered read throw instead of hanging the test.
        var port = new SerialPort(pos) { ReadTimeout = 2000 };
        port.Open();
        Scale = new ScaleCS300 { SerialPort1 = port };
    }

    /// <summary>The next record of this number that the stand-in got, as it prints it (fields between spaces).</summary>
    public string Received(string record)
    {
        string line;
        // Lines for other records are skipped; if the stub's output ends, ReadLine gives null and
        // StartsWith throws.
        while (!(line = scale.StandardOutput.ReadLine()!).StartsWith($"record {record} ")) { }
        return line;
    }

    public void Dispose()
    {
        Scale.SerialPort1.Dispose();
        // The port is released first, then the stub, then socat, which owns both ptys.
        scale.Kill();
        socat.Kill();
    }
}

public class ScaleCS300Tests
{
    [Fact]
    public void Each_ReceiveQuantity_form_returns_the_weight_on_the_plate()
    {
        using var line = new ScaleLine(1250);
        // The 1250 grams on the plate come back as 1.25, in kilograms, from every overload.
        Assert.Equal(1.25m, line.Scale.ReceiveQuantity(12.34m));
        Assert.Equal(1.25m, line.Scale.ReceiveQuantity(12.34m, 0.15m));
        Assert.Equal(1.25m, line.Scale.ReceiveQuantity(12.34m, 0.15m, "Apples"));
        Assert.Equal(1.25m, line.Scale.ReceiveQuantity(12.34m, "Apples"));
    }

    [Fact]
    public void A_short_item_name_goes_to_the_scale_right_aligned_with_spaces()
    {
        using var line = new ScaleLine(1250);
        line.Scale.ReceiveQuantity(12.34m, "Apples");
        // "Apples" has 6 characters, so PadLeft(13) adds 7 leading spaces, and the name is the
        // last field of record 04.
        Assert.EndsWith(" " + "Apples".PadLeft(13), line.Received("04"));
    }

    [Fact]
    public void Version_display_is_switched_on_and_off()
    {
        using var line = new ScaleLine(1250);
        Assert.True(line.Scale.VersionNumberOn());
        Assert.True(line.Scale.VersionNumberOff());
    }

    [Fact]
    public void A_NAK_leads_to_the_status_request_and_its_message()
    {
        using var line = new ScaleLine(20000);
        var error = Assert.Throws<Exception>(() => line.Scale.ReceiveQuantity(12.34m));
        Assert.Equal("scale in overload range", error.Message);
    }

    [Fact]
    public void The_scale_gives_the_weight_after_the_checksum_it_asked_for()
    {
        using var line = new ScaleLine(730, checkSum: true);
        Assert.Equal(0.73m, line.Scale.ReceiveQuantity(12.34m, 0.15m));
    }

    [Fact]
    public void CalculateCheckSum_gives_the_16_message_bits_and_their_CRC_16()
    {
        var calculate = typeof(ScaleCS300).GetMethod("CalculateCheckSum", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The method takes no arguments and needs no port; its 0/1 bits are joined into a
        // 32-character string.
        var bits = (int[])calculate.Invoke(new ScaleCS300(), null)!;
        Assert.Equal("1110101001100000" + "0101000111010010", string.Concat(bits));
    }

    [Fact]
    public void A_closed_port_is_reported_before_anything_is_sent()
    {
        // The port is built but never opened, so both calls must throw before writing anything.
        var scale = new ScaleCS300 { SerialPort1 = new SerialPort("/dev/null") };
        Assert.Equal("The Serial Communication is lost!", Assert.Throws<Exception>(() => scale.ReceiveQuantity(12.34m)).Message);
        Assert.Equal("The Serial Communication is lost!", Assert.Throws<Exception>(() => scale.VersionNumberOn()).Message);
    }
}
