using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Plays the user at the screen, on a Windows Forms timer of the test's thread: answers each
/// message box that opens and records its text, and takes the given steps, one at a time, on the
/// open ServerDetails form. A step runs outside the timer's tick, so that the message boxes that it
/// opens are answered; a step that throws is kept in Failure.
/// </summary>
sealed class User : IDisposable
{
	public readonly List<string> Messages = new List<string>();
	public DialogResult Answer = DialogResult.OK;
	public Exception Failure;
	readonly Queue<Action<Form>> steps;
	readonly Timer timer = new Timer();
	bool busy;

	public User(params Action<Form>[] steps)
	{
		this.steps = new Queue<Action<Form>>(steps);
		timer.Interval = 50;
		timer.Tick += Tick;
		timer.Start();
	}

	void Tick(object sender, EventArgs e)
	{
		Form[] open = Application.OpenForms.Cast<Form>().ToArray();
		Form messageBox = open.FirstOrDefault(form => form.GetType().Name == "MessageBoxForm" && form.Visible);
		if (messageBox != null)
		{
			// Mono's message box keeps its text in a private field.
			Messages.Add((string)messageBox.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(messageBox));
			messageBox.DialogResult = Answer;
			return;
		}
		Form details = open.FirstOrDefault(form => form.Name == "ServerDetails" && form.Visible);
		if (busy || details == null || steps.Count == 0)
			return;
		busy = true;
		Action<Form> step = steps.Dequeue();
		details.BeginInvoke((MethodInvoker)delegate
		{
			try
			{
				step(details);
			}
			catch (Exception failure)
			{
				Failure = failure;
			}
			busy = false;
		});
	}

	public void Dispose()
	{
		timer.Dispose();
	}
}
