using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The programs' forms share one display and one message loop per thread: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Waits for conditions while running this thread's window messages, and reaches the forms'
/// private parts the way their own handlers do.
/// </summary>
internal static class Pump
{
	private static readonly List<Exception> errors = new List<Exception>();

	static Pump()
	{
		Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) { errors.Add(e.Exception); };
	}

	/// <summary>
	/// HOST:PORT of a free loopback port.
	/// </summary>
	public static string Address()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return "127.0.0.1:" + port;
	}

	public static void Until(Func<bool> condition, string what)
	{
		DateTime end = DateTime.Now.AddSeconds(20);
		while (!condition())
		{
			Assert.True(DateTime.Now < end, "Timed out waiting until " + what);
			Application.DoEvents();
			Thread.Sleep(10);
		}
		Assert.Empty(errors);
	}

	/// <summary>
	/// Runs the action, on this thread, once a form of the given title is open (a modal one too).
	/// </summary>
	public static void WhenShown(string title, Action<Form> action)
	{
		System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		timer.Interval = 50;
		timer.Tick += delegate
		{
			foreach (Form form in Application.OpenForms)
			{
				if (form.Text == title && form.Visible)
				{
					timer.Dispose();
					action(form);
					return;
				}
			}
		};
		timer.Start();
	}

	public static T Field<T>(object target, string name)
	{
		return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
	}

	public static object Call(object target, string name, params object[] args)
	{
		return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(target, args);
	}
}
