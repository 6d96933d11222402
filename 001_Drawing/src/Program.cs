using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;

namespace Drawing
{
    /// <summary>
    /// The program's start: opens one drawing-test dialog with its public fields set and prints
    /// the dialog's RetMsg when it closes.
    /// </summary>
    internal static class Program
    {
        private static readonly string[] Dialogs =
        {
            "FormDraw1", "FormDraw2", "FormDrawFillBars", "FormDrawOneStageFillTwoBars",
            "FormDrawVerticalLines", "FormFreePenDrawing", "FormNumberOfSupportFingersTest",
        };

        private const string Usage = "usage: Drawing.exe <Dialog> [Field=Value ...]";

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            if (Array.IndexOf(Dialogs, args[0]) < 0)
            {
                Console.Error.WriteLine("unknown dialog '" + args[0] + "'; " + Usage);
                return 2;
            }
            return RunDialog(args);
        }

        /// <summary>
        /// The dialogs lay out their paths in Load from Width and Height, so the form gets the
        /// primary screen's size before it is shown.
        /// </summary>
        private static int RunDialog(string[] args)
        {
            Type type = typeof(Program).Assembly.GetType("Drawing." + args[0]);
            Form form = (Form)Activator.CreateInstance(type);
            for (int i = 1; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                FieldInfo field = eq > 0 ? type.GetField(args[i].Substring(0, eq), BindingFlags.Public | BindingFlags.Instance) : null;
                if (field == null)
                {
                    Console.Error.WriteLine("unknown field '" + args[i] + "' of " + args[0]);
                    return 2;
                }
                field.SetValue(form, Convert.ChangeType(args[i].Substring(eq + 1), field.FieldType, CultureInfo.InvariantCulture));
            }
            form.Size = Screen.PrimaryScreen.Bounds.Size;
            Application.Run(form);
            Console.WriteLine(type.GetField("RetMsg").GetValue(form));
            return 0;
        }
    }
}
