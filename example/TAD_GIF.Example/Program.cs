// Plays Grasshopper's part for one TAD_GIF component: it wires the inputs given on the command line
// in the component's own input order (a list input takes its items joined by the path separator),
// presses the 実行 button, and prints the outputs and the runtime messages.
using System;
using System.IO;
using System.Reflection;
using Grasshopper.Kernel;

static class Program
{
    static int Main(string[] args)
    {
        // Grasshopper loads the plug-in from its file.
        Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TAD_GIF.dll"));
        // args[0] names the component, so input i reads args[i + 1].
        GH_Component component = args.Length > 0 ? Grasshopper.Instances.ComponentServer.CreateComponent(args[0]) : null;
        if (component == null)
        {
            Console.Error.WriteLine("usage: TAD_GIF.Example.exe \"GIF From Image\"|\"GIF From Movie\" input...");
            return 2;
        }

        // The button is the last input; an input past the end of the command line stays unwired.
        int button = component.Inputs.Count - 1;
        var wired = new object[component.Inputs.Count];
        for (int i = 0; i < button && i + 1 < args.Length; i++)
            wired[i] = component.Inputs[i].Access == GH_ParamAccess.list ? (object)args[i + 1].Split(Path.PathSeparator) : args[i + 1];

        // Grasshopper's button gives true while it is pressed, then false on its release.
        wired[button] = true;
        // Solve clears the runtime messages and this result is dropped, so only the release
        // solution's outputs and messages are printed and counted.
        component.Solve(wired);
        wired[button] = false;
        object[] outputs = component.Solve(wired);

        for (int i = 0; i < outputs.Length; i++)
            Console.WriteLine($"{component.Outputs[i].Name}: {outputs[i]}");
        foreach (string message in component.RuntimeMessages)
            Console.WriteLine(message);
        // Exit code 0 with no runtime message, 1 with any, 2 for an unknown component name.
        return component.RuntimeMessages.Count == 0 ? 0 : 1;
    }
}
