// Stand-in for the CAD host program: opens one empty drawing, loads the plug-in, runs each command name read from
// standard input (the command's own prompts read the lines after it) and unloads the plug-in at end of input.
using System.Reflection;
using Gssoft.Gscad.Runtime;
using SmartSlopeGenerator.Cad;
using Application = Gssoft.Gscad.ApplicationServices.Core.Application;

var doc = Application.DocumentManager.Add("");
doc.Editor.Input = Console.In;
doc.Editor.Output = Console.Out;

var plugin = new ExtensionApplication();
plugin.Initialize();

// One instance per command class, kept for the session.
var commands = new Dictionary<string, (Type Type, MethodInfo Method)>(StringComparer.OrdinalIgnoreCase);
foreach (Type type in typeof(ExtensionApplication).Assembly.GetTypes())
    foreach (MethodInfo method in type.GetMethods())
        foreach (CommandMethodAttribute attribute in method.GetCustomAttributes<CommandMethodAttribute>())
            commands[attribute.GlobalName] = (type, method);
var instances = new Dictionary<Type, object>();

while (true)
{
    Console.Write("\nCommand: ");
    string? name = Console.ReadLine()?.Trim();
    if (name is null) break;
    Console.WriteLine(name);
    if (name.Length == 0) continue;
    if (!commands.TryGetValue(name, out var command))
    {
        Console.Write("Unknown command \"" + name + "\".");
        continue;
    }

    try
    {
        if (!instances.TryGetValue(command.Type, out object? instance))
            instances[command.Type] = instance = Activator.CreateInstance(command.Type)!;
        command.Method.Invoke(instance, null);
    }
    catch (TargetInvocationException ex)
    {
        System.Exception inner = ex.InnerException ?? ex;
        Console.Write("\n" + name + " failed: " + inner.GetType().Name + " — " + inner.Message);
    }
}

plugin.Terminate();
Console.WriteLine();
