// Starts one stand-in: `dotnet StandIns.dll KIND PORT [ARGS...]`.
// KIND names a class in this folder (case-insensitive) with `public static Task Run(int port, string[] args)`;
// every stand-in listens on 127.0.0.1 only.
using System.Reflection;

if (args.Length < 2) { Console.Error.WriteLine("usage: StandIns KIND PORT [ARGS...]"); return 2; }
var type = Assembly.GetExecutingAssembly().GetTypes()
    .FirstOrDefault(t => string.Equals(t.Name, args[0], StringComparison.OrdinalIgnoreCase) && t.GetMethod("Run", BindingFlags.Public | BindingFlags.Static) != null);
if (type == null) { Console.Error.WriteLine("unknown stand-in: " + args[0]); return 2; }
await (Task)type.GetMethod("Run", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { int.Parse(args[1]), args.Skip(2).ToArray() });
return 0;
