// The host's part for the receiver app: launches MainActivity through the Android stand-in, plays the page's side of the
// Cordova bridge from standard input and prints each line that comes back to the page.
// Usage: ReceiverHost <settings.json> [link-url]
// Input lines: exec <Service> <Action> <json> | broadcast <action> [key=value ...] | key <Keycode> [down|up]
//              intent <url | key=value ...> | result <requestCode> <ok|cancel> [key=value|key=@image-file ...] | call <Idle|Ringing|Offhook> | quit
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Host;
using Android.Telephony;
using Android.Views;
using Garvoto.Receiver.Droid;
using Org.Apache.Cordova;

if (args.Length < 1) { Console.Error.WriteLine("usage: ReceiverHost <settings.json> [link-url]"); return 2; }
AndroidHost.Configure(args[0]);
AndroidHost.Killed += () => Environment.Exit(0);
CordovaHost.Line += line => Console.WriteLine(line);
var activity = AndroidHost.Launch(typeof(MainActivity), args.Length > 1 ? View(args[1]) : new Intent());

string input;
while ((input = Console.ReadLine()) != null)
{
    var w = input.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    try
    {
        switch (w[0])
        {
            case "exec": CordovaHost.Exec(w[1], w[2], w.Length > 3 ? string.Join(" ", w.Skip(3)) : "[]"); break;
            case "broadcast": AndroidHost.SendBroadcast(Extras(new Intent(w[1]), w.Skip(2))); break;
            case "key":
                var code = Enum.Parse<Keycode>(w[1], true);
                if (w.Length < 3 || w[2] == "down") AndroidHost.DeliverKey(code, true);
                if (w.Length < 3 || w[2] == "up") AndroidHost.DeliverKey(code, false);
                break;
            case "intent": AndroidHost.DeliverNewIntent(activity, w[1].Contains("://") ? View(w[1]) : Extras(new Intent(), w.Skip(1))); break;
            case "result": AndroidHost.DeliverActivityResult(int.Parse(w[1]), w[2] == "ok" ? Result.Ok : Result.Canceled, Extras(new Intent(), w.Skip(3))); break;
            case "call": AndroidHost.SetCallState(Enum.Parse<CallState>(w[1], true)); break;
            case "quit": AndroidHost.Finish(activity); AndroidHost.WaitIdle(); return 0;
            default: Console.Error.WriteLine("unknown: " + w[0]); break;
        }
    }
    catch (Exception e) { Console.Error.WriteLine("bad line: " + e.Message); }
}
AndroidHost.Finish(activity);
AndroidHost.WaitIdle();
return 0;

static Intent View(string url) => new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));

// key=value extras: whole numbers as int, true/false as bool, @file as the image (Bitmap) read from it, the rest as text.
static Intent Extras(Intent intent, System.Collections.Generic.IEnumerable<string> pairs)
{
    foreach (var p in pairs.Select(p => p.Split('=', 2)).Where(p => p.Length == 2))
    {
        if (int.TryParse(p[1], out var i)) intent.PutExtra(p[0], i);
        else if (bool.TryParse(p[1], out var b)) intent.PutExtra(p[0], b);
        else if (p[1].StartsWith('@')) { var f = System.IO.File.ReadAllBytes(p[1][1..]); intent.PutExtra(p[0], Android.Graphics.BitmapFactory.DecodeByteArray(f, 0, f.Length)); }
        else intent.PutExtra(p[0], p[1]);
    }
    return intent;
}
