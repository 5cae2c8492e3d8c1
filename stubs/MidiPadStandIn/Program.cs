// Stand-in for an Akai APC mini mk2 MIDI pad (see StandInPad.cs). Run it with the folder the
// program is pointed at through NORTARIO_ALSA_ROOT; it reads what to do from its input, one
// command a line, and prints what the program sends it:
//   press N | release N | tap N     pad or button note N (pads 0-63, Play 112, Record 113, Go to Start 114)
//   fader F V                       fader F (1-9, 9 the master) to V (0-127)
//   lights                          what every lit pad and button shows now
//   unplug                          pull the pad out and end
using MidiPadStandIn;

var root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "midi-pad-stand-in");
var pad = new StandInPad(root);
pad.Heard += Console.WriteLine;
Console.WriteLine($"APC mini mk2 stand-in plugged in under {root}; set NORTARIO_ALSA_ROOT={root}");

string? command;
while ((command = Console.ReadLine()) != null)
{
    var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    switch (words[0])
    {
        case "press": pad.Press(int.Parse(words[1])); break;
        case "release": pad.Release(int.Parse(words[1])); break;
        case "tap":
            pad.Press(int.Parse(words[1]));
            Thread.Sleep(120);
            pad.Release(int.Parse(words[1]));
            break;
        case "fader": pad.MoveFader(int.Parse(words[1]) - 1, int.Parse(words[2])); break;
        case "lights":
            lock (pad.PadColours)
                Console.WriteLine("pads: " + string.Join(", ", pad.PadColours.Where(p => p.Value != "#000000").Select(p => $"{p.Key}={p.Value}")));
            lock (pad.ButtonLights)
                Console.WriteLine("buttons: " + string.Join(", ", pad.ButtonLights.Where(b => b.Value != 0).Select(b => $"{b.Key}={(b.Value == 1 ? "on" : "blinking")}")));
            break;
        case "unplug":
            pad.Dispose();
            Console.WriteLine("unplugged");
            return;
        default: Console.WriteLine("? " + command); break;
    }
}
pad.Dispose();
