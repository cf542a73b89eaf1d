// Does the calling program's part: host port accountId password isSecure timeOutSeconds from to subject message [attachments]
using System;
using MySMTP;

Console.WriteLine(Exports.Connect(args[0], int.Parse(args[1]), args[2], args[3], bool.Parse(args[4]), uint.Parse(args[5])));
// An eleventh argument is the attachment list; without it, null is passed.
Console.WriteLine(Exports.Send(args[6], args[7], args[8], args[9], args.Length > 10 ? args[10] : null));
Console.WriteLine(Exports.Disconnect());
