// The start: does the panel's (AMP's) part and no more. It loads the module with the SDK stand-in's services,
// prints each console line, and reads commands from standard input (see README.md).
using ModuleShared;
using srcdsModule;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

// ConsoleOutput is subscribed between Init and PostInit, so every line raised from PostInit on is
// printed.
var module = new ModuleMain(new ConsoleLogger(), new ConfigSerializer("srcdsModule.json"), OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux, null, new FeatureManager(), null);
module.Init(out IApplicationWrapper app, out WebMethodsBase web);
app.ConsoleOutput += (s, e) => Console.WriteLine(e.Data);
module.PostInit();

void Print(object result)
{
    // A sequence of strings, such as a server list, prints one line per item, and null prints
    // nothing. Anything else, such as an ActionResult, prints its ToString once; a string falls
    // here too, since it is not an IEnumerable<string>.
    foreach (var line in result as IEnumerable<string> ?? (result == null ? new string[0] : new[] { result.ToString() }))
    {
        Console.WriteLine(line);
    }
}

string command;
while ((command = Console.ReadLine()) != null)
{
    // A blank line gives no words, so FirstOrDefault is null, and the default case looks up the
    // method "", finds none and sends the line to the server.
    var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case "start":
            Print(app.Start());
            break;
        case "stop":
            app.Stop();
            break;
        case "update":
            Print(app.Update());
            break;
        case "servers":
            Print(SRCDSConfig.GetServerList(module.settings, app));
            break;
        case "maps":
            Print(SRCDSConfig.GetMapList(module.settings, app));
            break;
        case "users":
            Print(((SRCDSApp)app).Users.Select(u => $"{u.SessionID} {u.Id} {u.Name}"));
            break;
        case "set":
            // For example, "set SRCDS.TickRate 66" reads the SRCDS section of the settings and
            // converts "66" to TickRate's type. Enum fields parse by member name, and words after
            // the second are rejoined with single spaces.
            var names = words[1].Split('.');
            object section = module.settings.GetType().GetField(names[0]).GetValue(module.settings);
            var field = section.GetType().GetField(names[1]);
            string text = string.Join(' ', words.Skip(2));
            object value = field.FieldType.IsEnum ? Enum.Parse(field.FieldType, text) : Convert.ChangeType(text, field.FieldType);
            field.SetValue(section, value);
            // Raises SettingModified with the bare field name so the module's handlers react as
            // they would to the panel.
            module.settings.OnSettingModified(names[1], value);
            break;
        default:
            var method = web.GetType().GetMethod(words.FirstOrDefault() ?? "");
            // Only public methods marked JSONMethod may be called by name; any other line goes to
            // the server as a console command.
            if (method?.GetCustomAttribute<JSONMethodAttribute>() == null)
            {
                app.WriteLine(command);
                break;
            }
            // Parameters take the following words in order: a string[] parameter splits its word
            // on commas, and the others are converted with Convert.ChangeType.
            Print(method.Invoke(web, method.GetParameters().Select((p, i) => p.ParameterType == typeof(string[]) ? words[i + 1].Split(',') : Convert.ChangeType(words[i + 1], p.ParameterType)).ToArray()));
            break;
    }
}
// Reached when standard input ends.
app.Stop();
