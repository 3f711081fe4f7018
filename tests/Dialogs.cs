/*
 * Drives modal windows from a WinForms timer that polls the open forms every 100 ms on the UI
 * thread while a modal loop runs. Answer<T> and AnswerMessages both turn into the private Answer,
 * which pairs a form filter with an ordered list of actions. Find, Set and Press are the control
 * helpers those actions use. Answers must be registered before the code that shows the window
 * runs, since the timer only starts here.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Answers the program's modal windows as a user would: each time a window of type T is shown,
    /// the next answer runs on it (fills fields, presses a button).
    /// </summary>
    public static class Dialogs
    {
        public static void Answer<T>(params Action<T>[] answers) where T : Form
        {
            // Wraps each typed answer so the shared loop can call it with a plain Form.
            Answer(form => form is T, answers.Select(answer => (Action<Form>)(form => answer((T)form))).ToArray());
        }

        /// <summary>
        /// Answers message boxes: each answer gets the box's text and presses its first button.
        /// </summary>
        public static void AnswerMessages(params Action<string>[] answers)
        {
            Answer(form => form.GetType().Name == "MessageBoxForm", answers.Select(answer => (Action<Form>)(form =>
            {
                // Reads the message box's private text and button fields by reflection, so these
                // field names must match that form.
                answer((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                ((Button[])form.GetType().GetField("buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).First(button => button != null).PerformClick();
            })).ToArray());
        }

        private static void Answer(Func<Form, bool> which, Action<Form>[] answers)
        {
            // next is the index of the answer to use next; acted marks that the currently shown
            // window has already been answered.
            int next = 0;
            bool acted = false;
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // Only a visible window that passes the filter is handled, and the first one found
                // wins.
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && which(f));
                if (form == null)
                {
                    // With no matching window shown, acted is reset, and once every answer is used
                    // the timer is disposed.
                    acted = false;
                    if (next >= answers.Length) timer.Dispose();
                    return;
                }
                // A window stays visible while its answer runs, so acted keeps it from getting a
                // second answer on later ticks.
                if (acted || next >= answers.Length) return;
                acted = true;
                EventHandler hidden = null;
                // When the window hides, acted resets so that a later showing of the same instance
                // gets the next answer; the handler then removes itself.
                hidden = (s, a) => { acted = false; form.VisibleChanged -= hidden; };
                form.VisibleChanged += hidden;
                answers[next++](form);
            };
            timer.Start();
        }

        public static Control Find(Form form, string name)
        {
            // Searches nested controls; Single throws unless exactly one control has the name.
            return form.Controls.Find(name, true).Single();
        }

        public static void Set(Form form, string name, object value)
        {
            var control = Find(form, name);
            // A checkbox needs a bool; any other control gets its Text set from a string.
            if (control is CheckBox box) box.Checked = (bool)value;
            else control.Text = (string)value;
        }

        public static void Press(Form form, string name)
        {
            ((Button)Find(form, name)).PerformClick();
        }
    }
}
