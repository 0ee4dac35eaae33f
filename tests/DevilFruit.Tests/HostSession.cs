using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DevilFruit.Example;
using Rhino;
using Rhino.DocObjects;

namespace DevilFruit.Tests;

/// <summary>
/// Types lines into the example host, as a user would, and gives back what it printed. A step that
/// is an Action runs when the host asks for the line after it, so it sees the state in between.
/// </summary>
internal static class HostSession
{
    private class Typist : TextReader
    {
        private readonly Queue<object> _steps;

        public Typist(object[] steps) => _steps = new Queue<object>(steps);

        public override string ReadLine()
        {
            while (_steps.TryPeek(out var step) && step is Action check)
            {
                _steps.Dequeue();
                check();
            }
            return _steps.TryDequeue(out var line) ? (string)line : null;
        }
    }

    public static string Run(params object[] steps)
    {
        var (input, output) = (Console.In, Console.Out);
        var printed = new StringWriter();
        Console.SetIn(new Typist(steps));
        Console.SetOut(printed);
        try
        {
            Host.Run();
        }
        finally
        {
            Console.SetIn(input);
            Console.SetOut(output);
        }
        return printed.ToString();
    }

    public static InstanceObject Block(string name) =>
        RhinoDoc.ActiveDoc.Objects.OfType<InstanceObject>().Single(o => o.Attributes.Name == name);
}
