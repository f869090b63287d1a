using System.Reflection;
using System.Windows.Forms;

namespace OMR.Tests.App
{
    /// <summary>
    /// Answers the program's modal message boxes while a test drives a screen: under Mono a message box is a form
    /// (MessageBoxForm) in Application.OpenForms; a UI-thread timer records its text and closes it with the answer.
    /// </summary>
    public sealed class MessageBoxes : IDisposable
    {
        /// <summary>
        /// Ticks fire inside the modal loop of MessageBox.Show, so the blocked call in the test
        /// resumes once the box is closed here.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 50 };
        public List<string> Texts { get; } = new List<string>();
        public DialogResult Answer { get; set; }

        public MessageBoxes(DialogResult answer = DialogResult.OK)
        {
            Answer = answer;
            _timer.Tick += (s, e) =>
            {
                // Snapshot first, because setting DialogResult closes the form and changes
                // OpenForms during the loop.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form.GetType().Name != "MessageBoxForm") continue;
                    // The message text sits in a private Mono field. If it is absent, the caption
                    // is recorded instead.
                    var text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form) as string;
                    Texts.Add(text ?? form.Text);
                    form.DialogResult = Answer;
                }
            };
            _timer.Start();
        }

        public void Dispose() => _timer.Dispose();
    }
}
