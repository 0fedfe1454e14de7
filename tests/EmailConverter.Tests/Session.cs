/*
 * Runs the converter as a child process for the tests and builds the lines it reads: an init
 * carrying format, output path and raw extra options, converts carrying a base64 message and an
 * optional folder, and done. It also holds the sample mail, event and card the tests convert, and
 * makes a fresh temporary folder for each test's output.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace EmailConverter.Tests;

// Starts the built program as the app does, writes JSON command lines to it and reads its answer lines.
static class Session
{
    public const string Done = "{\"action\":\"done\"}";

    public static List<JsonElement> Run(params string[] lines)
    {
        // The program is the EmailConverter.dll beside the test assembly, started through dotnet.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "EmailConverter.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        using var process = Process.Start(start)!;
        foreach (var line in lines) process.StandardInput.WriteLine(line);
        // Closing stdin ends the program's input even when no done line is sent.
        process.StandardInput.Close();
        // Reading all output before waiting keeps the program from blocking on a full pipe; the
        // wait then allows 60 seconds.
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000), "the program did not end");
        // Each non-empty output line must be one JSON answer, or parsing fails the test here.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToList();
    }

    // The answers after the licence warning and ready.
    public static List<JsonElement> Answers(params string[] lines) => Run(lines).Skip(2).ToList();

    /// <summary>
    /// The path goes through JsonSerializer so quotes and backslashes are escaped; options is
    /// pasted inside the object as is, so it must start with a comma.
    /// </summary>
    public static string Init(string format, string path, string options = "")
        => $"{{\"action\":\"init\",\"format\":\"{format}\",\"outputPath\":{JsonSerializer.Serialize(path)}{options}}}";

    /// <summary>
    /// The folder is inserted unescaped, so it must hold no quote or backslash; with null the field
    /// is left out.
    /// </summary>
    public static string Convert(string content, string? folder = null)
        => $"{{\"action\":\"convert\",\"emlBase64\":\"{System.Convert.ToBase64String(Encoding.UTF8.GetBytes(content))}\"" +
           (folder == null ? "" : $",\"folder\":\"{folder}\"") + "}";

    public static string Status(this JsonElement answer) => answer.GetProperty("status").GetString()!;

    /// <summary>
    /// A new uniquely named folder each call, so tests share no output.
    /// </summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("emailconverter-").FullName;

    // Two To addresses, a CC, a text and an HTML body (a body line starting with "From ") and one attachment.
    public static string Mail(string subject = "Quarterly report") => $"""
        From: Alice Smith <alice@example.com>
        To: Bob Jones <bob@example.com>, carol@example.com
        Cc: Dave <dave@example.com>
        Subject: {subject}
        Date: Mon, 02 Mar 2026 10:15:00 +0000
        MIME-Version: 1.0
        Content-Type: multipart/mixed; boundary="XX"

        --XX
        Content-Type: multipart/alternative; boundary="YY"

        --YY
        Content-Type: text/plain; charset=utf-8

        Hello Bob,
        From the numbers, the quarter went well.
        --YY
        Content-Type: text/html; charset=utf-8

        <p>Hello Bob,</p><p>From the numbers, the quarter went <b>well</b>.</p>
        --YY--

        --XX
        Content-Type: text/plain; name="notes.txt"
        Content-Disposition: attachment; filename="notes.txt"

        Twelve bytes
        --XX--

        """;

    public const string Event = """
        BEGIN:VCALENDAR
        VERSION:2.0
        PRODID:-//Test//EN
        BEGIN:VEVENT
        UID:ev1@example.com
        DTSTAMP:20260301T090000Z
        DTSTART:20260305T140000Z
        DTEND:20260305T150000Z
        SUMMARY:Planning meeting
        LOCATION:Room 4
        END:VEVENT
        END:VCALENDAR

        """;

    public const string Card = """
        BEGIN:VCARD
        VERSION:3.0
        FN:Erin Example
        EMAIL:erin@example.com
        EMAIL:erin.work@example.com
        TEL:+1 555 0100
        END:VCARD

        """;
}
