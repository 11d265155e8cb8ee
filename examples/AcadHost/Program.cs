// Does AutoCAD's part and no more, with the stand-in (stubs/AutoCAD) as the host: with its drawing
// open, loads the plug-in DLL, calls Initialize, runs the method marked [CommandMethod("QLD")] as
// AutoCAD does when QLD is typed, and calls Terminate. Errors are printed as they come.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Cách dùng: mono AcadHost.exe <đường dẫn tới QLDAutoCADPlugin.dll>");
            return 2;
        }

        Console.WriteLine($"Bản vẽ đang mở: {Application.DocumentManager.Count}");
        Type[] types;
        try
        {
            types = Assembly.LoadFrom(args[0]).GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types whose base is missing here (the WPF windows under Mono) can't load; the rest can.
            types = ex.Types.Where(t => t != null).ToArray();
        }

        var app = (IExtensionApplication)Activator.CreateInstance(
            types.First(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract));
        app.Initialize();

        var command = types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
            .First(m => m.GetCustomAttributes<CommandMethodAttribute>().Any(a => a.GlobalName == "QLD"));
        Console.WriteLine("\nCommand: QLD");
        Run(() => command.Invoke(null, null));
        Run(app.Terminate);
        return 0;
    }

    private static void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            var cause = ex.GetBaseException();
            Console.WriteLine($"Lỗi: {cause.GetType().FullName}: {cause.Message}");
        }
    }
}
