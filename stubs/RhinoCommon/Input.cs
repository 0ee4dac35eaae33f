// Stand-in for RhinoCommon's command-line input (part of the Rhino host stand-in): each getter
// prints its prompt and reads typed answers, one line each, from standard input:
// a point "x,y,z" (clicked) or "Typed x,y,z" (typed, so no preview frame is drawn there); a number; object names separated by spaces; an option by its name, a list or
// toggle option as Name=Value; an empty line for Enter; "Esc" or end of input to cancel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult { NoResult, Cancel, Nothing, Option, Number, Point, Object }

    public static class RhinoGet
    {
        /// <summary>Asks until a number within the limits is typed; Enter keeps the default.</summary>
        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber, double lowerLimit, double upperLimit)
        {
            while (true)
            {
                var line = Custom.GetBaseClass.ReadAnswer(FormattableString.Invariant($"{prompt} <{outputNumber}>"));
                if (line == null || line == "Esc") return Result.Cancel;
                if (line.Length == 0) return Result.Success;
                if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && number >= lowerLimit && number <= upperLimit)
                {
                    outputNumber = number;
                    return Result.Success;
                }
            }
        }
    }
}

namespace Rhino.Input.Custom
{
    public class OptionToggle
    {
        internal readonly string OffValue, OnValue;

        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            OffValue = offValue;
            OnValue = onValue;
        }

        public bool CurrentValue { get; set; }
    }

    public class CommandLineOption
    {
        internal string EnglishName;
        internal string[] ListValues;
        internal OptionToggle Toggle;

        public int Index { get; internal set; }
        public int CurrentListOptionIndex { get; internal set; }
    }

    public class GetPointDrawEventArgs : EventArgs
    {
        internal GetPointDrawEventArgs(Point3d currentPoint) => CurrentPoint = currentPoint;

        public Point3d CurrentPoint { get; }
        public DisplayPipeline Display { get; } = new DisplayPipeline();
    }

    public abstract class GetBaseClass
    {
        private readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        private string _prompt = string.Empty;
        private bool _acceptNothing;
        private CommandLineOption _option;
        private GetResult _result;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;

        public void AcceptNothing(bool enable) => _acceptNothing = enable;

        public int AddOption(string englishOption) => AddOption(new CommandLineOption { EnglishName = englishOption });

        /// <summary>
        /// The value is ignored in this stub, unlike Rhino, which shows it in the prompt as
        /// Name=Value; here only the bare name is shown, and only a line without "=" picks the
        /// option.
        /// </summary>
        public int AddOption(string englishOption, string englishOptionValue) => AddOption(englishOption);

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) =>
            AddOption(new CommandLineOption { EnglishName = englishName, Toggle = toggleValue });

        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex) =>
            AddOption(new CommandLineOption { EnglishName = englishOptionName, ListValues = listValues.ToArray(), CurrentListOptionIndex = listCurrentIndex });

        private int AddOption(CommandLineOption option)
        {
            _options.Add(option);
            return option.Index = _options.Count;
        }

        public void ClearCommandOptions() => _options.Clear();

        public CommandLineOption Option() => _option;

        public Result CommandResult() => _result switch
        {
            GetResult.Cancel => Result.Cancel,
            GetResult.Nothing => Result.Nothing,
            _ => Result.Success,
        };

        internal static string ReadAnswer(string prompt)
        {
            Console.WriteLine(prompt + ":");
            return Console.ReadLine()?.Trim();
        }

        /// <summary>
        /// Reads lines until one is an option, Enter, Esc or an answer that <paramref name="answer"/>
        /// accepts; any other line asks again.
        /// </summary>
        protected GetResult Read(Func<string, GetResult?> answer, GetResult? enter = null)
        {
            var options = _options.Select(o => o.ListValues != null ? $"{o.EnglishName}={o.ListValues[o.CurrentListOptionIndex]}"
                : o.Toggle != null ? $"{o.EnglishName}={(o.Toggle.CurrentValue ? o.Toggle.OnValue : o.Toggle.OffValue)}" : o.EnglishName);
            var prompt = _options.Count == 0 ? _prompt : $"{_prompt} ( {string.Join(" ", options)} )";
            while (true)
            {
                var line = ReadAnswer(prompt);
                GetResult? result = line == null || line == "Esc" ? GetResult.Cancel
                    : line.Length == 0 ? enter ?? (_acceptNothing ? GetResult.Nothing : GetResult.Cancel)
                    : TryOption(line) ? GetResult.Option
                    : answer(line);
                if (result.HasValue) return _result = result.Value;
            }
        }

        private bool TryOption(string line)
        {
            var parts = line.Split('=', 2);
            var option = _options.Find(o => o.EnglishName.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
            if (option == null || (parts.Length == 2) != (option.ListValues != null || option.Toggle != null)) return false;
            if (option.ListValues != null)
            {
                int index = Array.FindIndex(option.ListValues, v => v.Equals(parts[1], StringComparison.OrdinalIgnoreCase));
                if (index < 0) return false;
                option.CurrentListOptionIndex = index;
            }
            else if (option.Toggle != null)
            {
                bool on = option.Toggle.OnValue.Equals(parts[1], StringComparison.OrdinalIgnoreCase);
                if (!on && !option.Toggle.OffValue.Equals(parts[1], StringComparison.OrdinalIgnoreCase)) return false;
                option.Toggle.CurrentValue = on;
            }
            _option = option;
            return true;
        }
    }

    public class GetPoint : GetBaseClass
    {
        private Point3d _point;

        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;

        /// <summary>
        /// Nothing is constrained in this stub and it always returns true, unlike Rhino, which
        /// keeps the picked point on the mesh; here Get accepts any typed point.
        /// </summary>
        public bool Constrain(Mesh mesh, bool allowPickingPointOffObject) => true;

        /// <summary>
        /// Draws nothing in this stub, unlike Rhino, which draws a dynamic line from the start
        /// point to the point being picked.
        /// </summary>
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar)
        {
        }

        /// <summary>A clicked point is drawn once, as the mouse would, before it is returned.</summary>
        public GetResult Get() => Read(line =>
        {
            bool typed = line.StartsWith("Typed ");
            var xyz = (typed ? line.Substring(6) : line).Split(',');
            var values = new double[3];
            if (xyz.Length != 3 || !Enumerable.Range(0, 3).All(i => double.TryParse(xyz[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])))
                return null;
            _point = new Point3d(values[0], values[1], values[2]);
            if (!typed) DynamicDraw?.Invoke(this, new GetPointDrawEventArgs(_point));
            return GetResult.Point;
        });

        public Point3d Point() => _point;
    }

    public class GetObject : GetBaseClass
    {
        private ObjRef[] _objects = Array.Empty<ObjRef>();

        public ObjectType GeometryFilter { get; set; }
        /// <summary>
        /// This stub stores SubObjectSelect, DeselectAllBeforePostSelect and GroupSelect without
        /// reading them, unlike Rhino, where they change what a pick selects.
        /// </summary>
        public bool SubObjectSelect { get; set; }
        public bool DeselectAllBeforePostSelect { get; set; }
        public bool GroupSelect { get; set; }

        // The host has no selection of its own, so nothing is preselected.
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects)
        {
        }

        /// <summary>
        /// Ignored in this stub, unlike Rhino, where disabling post-selection stops the interactive
        /// pick; here GetMultiple still reads object names.
        /// </summary>
        public void EnablePostSelect(bool enable)
        {
        }

        /// <summary>Objects are picked by name; those outside the GeometryFilter are not picked.</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber) => Read(line =>
        {
            var names = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var picked = RhinoDoc.ActiveDoc.Objects
                .Where(o => names.Contains(o.Attributes.Name) && (GeometryFilter == ObjectType.None || (o.ObjectType & GeometryFilter) != 0))
                .ToList();
            if (picked.Count < Math.Max(1, minimumNumber) || (maximumNumber > 0 && picked.Count > maximumNumber))
                return null;
            _objects = picked.Select(o => new ObjRef(o)).ToArray();
            return GetResult.Object;
        });

        public ObjRef[] Objects() => _objects;

        public int ObjectCount => _objects.Length;

        public ObjRef Object(int index) => _objects[index];
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => Read(line => null);
    }

    public class GetInteger : GetBaseClass
    {
        private int _number, _lowerLimit = int.MinValue, _upperLimit = int.MaxValue;

        public void SetDefaultInteger(int defaultValue) => _number = defaultValue;

        public void SetLowerLimit(int lowerLimit, bool strictlyGreaterThan) => _lowerLimit = strictlyGreaterThan ? lowerLimit + 1 : lowerLimit;

        public void SetUpperLimit(int upperLimit, bool strictlyLessThan) => _upperLimit = strictlyLessThan ? upperLimit - 1 : upperLimit;

        /// <summary>Asks until an integer within the limits is typed; Enter keeps the default.</summary>
        public GetResult Get() => Read(line =>
        {
            if (!int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number < _lowerLimit || number > _upperLimit)
                return null;
            _number = number;
            return GetResult.Number;
        }, GetResult.Number);

        public int Number() => _number;
    }
}
