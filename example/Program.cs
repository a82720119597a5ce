/*
 * Drives the example scene from the command line. The arguments pick server mode and a language,
 * and Scene.Build plus one frame set the scene up. Each non-empty input line is then split into
 * words and matched by its first two words against the commands, which act on the scene and print
 * one answer, or several lines for show, until input ends.
 */
using System;
using System.Globalization;
using ValheimBarber.Example;

// Starts the game's part with the plugin loaded, runs a first frame, then takes one command a line
// from standard input (see the README) and answers each on standard output.
bool server = Array.IndexOf(args, "--server") >= 0;
int lang = Array.IndexOf(args, "--language");
// --language with no word after it falls back to English, the same as leaving the flag out.
var scene = Scene.Build(server, lang >= 0 && lang + 1 < args.Length ? args[lang + 1] : "English");
scene.Frames(1);

string line;
while ((line = Console.ReadLine()) != null)
{
    // Runs of spaces count as one separator, and a line of only spaces gives no words and is
    // skipped.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // arg gives null past the last word, and number then passes that null to float.Parse, which
    // throws ArgumentNullException. That is an ArgumentException, so a missing number is reported
    // as a bad command, just like a malformed one.
    string arg(int i) => i < words.Length ? words[i] : null;
    float number(int i) => float.Parse(arg(i), CultureInfo.InvariantCulture);
    try
    {
        // Matching on the pair means open, close and show are accepted only as a lone word (second
        // word null), while frames, drag and click take any second word.
        switch ((words[0], arg(1)))
        {
            case ("frames", _): scene.Frames((int)number(1)); Console.WriteLine($"ran {arg(1)} frames"); break;
            case ("open", null): scene.Panel.m_rootPanel.SetActive(true); Console.WriteLine("panel open"); break;
            case ("close", null): scene.Panel.m_rootPanel.SetActive(false); Console.WriteLine("panel closed"); break;
            case ("drag", _):
                scene.Drag((int)number(1), number(2));
                // Slider indices count from 1 among the sliders now visible. An index out of
                // range, which includes any index while the panel is closed, throws
                // ArgumentOutOfRangeException and is reported as a bad command.
                Console.WriteLine($"slider {arg(1)} now {scene.Sliders[(int)number(1) - 1].value.ToString("0.###", CultureInfo.InvariantCulture)}");
                break;
            case ("click", _):
                // With no count given, the first matching button is clicked.
                Console.WriteLine(scene.Click(arg(1), words.Length > 2 ? (int)number(2) : 1) ? $"clicked {arg(1)}" : $"no visible button {arg(1)}");
                break;
            case ("body", "hide"): scene.Body.enabled = false; Console.WriteLine("body hidden"); break;
            case ("body", "show"): scene.Body.enabled = true; Console.WriteLine("body shown"); break;
            // The renderer is given a new mesh object with the same data, so it no longer refers
            // to the mesh it started with.
            case ("body", "swap"): scene.Body.sharedMesh = UnityEngine.Object.Instantiate(scene.Body.sharedMesh); Console.WriteLine("body mesh swapped"); break;
            case ("body", "unreadable"):
                var mesh = UnityEngine.Object.Instantiate(scene.Body.sharedMesh);
                // Passing true marks the copy as no longer readable, as in Unity, so its vertex
                // data can't be read back from script.
                mesh.UploadMeshData(true);
                scene.Body.sharedMesh = mesh;
                Console.WriteLine("body mesh swapped for an unreadable copy");
                break;
            case ("show", null): Console.Write(scene.Show()); break;
            default: Console.WriteLine($"unknown command: {line}"); break;
        }
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException)
    {
        Console.WriteLine($"bad command: {line}");
    }
}
