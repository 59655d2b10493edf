using System;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace MeldaRel.Networking
{
	/// <summary>
	/// Why a subscription is notified: the path was absent (Added), present (Changed) or removed.
	/// </summary>
	public enum SubscriptionNotification
	{
		Added,
		Changed,
		Removed
	}

	/// <summary>
	/// A change to an entry that matches a subscription's pattern.
	/// </summary>
	public class SubscriptionEventArgs : EventArgs
	{
		private readonly SubscriptionNotification reason;
		private readonly string path;
		private readonly object value;
		private readonly Guid sender;

		public SubscriptionEventArgs(SubscriptionNotification reason, string path, object value, Guid sender)
		{
			this.reason = reason;
			this.path = path;
			this.value = value;
			this.sender = sender;
		}

		public SubscriptionNotification Reason
		{
			get { return reason; }
		}

		public string Path
		{
			get { return path; }
		}

		/// <summary>
		/// The new value, or the removed one for Removed.
		/// </summary>
		public object Value
		{
			get { return value; }
		}

		/// <summary>
		/// The Id of the dictionary that wrote the change.
		/// </summary>
		public Guid Sender
		{
			get { return sender; }
		}
	}

	public delegate void SubscriptionEventHandler(object sender, SubscriptionEventArgs e);

	/// <summary>
	/// Notifies the changes of a dictionary's entries whose paths, and optionally values, match
	/// its Pattern: "GLOB" or "GLOB|value is TYPE". In the glob, * matches any run of characters
	/// and all else is literal; "value is TYPE" passes values of the type with that full name or
	/// of a type derived from it.
	/// </summary>
	public class Subscription : Component, ISupportInitialize
	{
		private const string ValueIs = "value is ";

		private SharedDictionary dictionary;
		private string pattern = String.Empty;
		private Regex glob = new Regex("^$");
		private string typeName;

		public event SubscriptionEventHandler Notified;

		public Subscription()
		{
		}

		public Subscription(IContainer container)
		{
			container.Add(this);
		}

		public SharedDictionary Dictionary
		{
			get { return dictionary; }
			set
			{
				if (dictionary != null)
					dictionary.Subscriptions.Remove(this);
				dictionary = value;
				if (dictionary != null)
					dictionary.Subscriptions.Add(this);
			}
		}

		public string Pattern
		{
			get { return pattern; }
			set
			{
				string[] parts = value.Split(new char[] { '|' }, 2);
				string type = null;
				if (parts.Length == 2)
				{
					string condition = parts[1].Trim();
					if (!condition.StartsWith(ValueIs))
						throw new ArgumentException("A pattern's condition reads \"value is TYPE\".", "value");
					type = condition.Substring(ValueIs.Length).Trim();
				}
				glob = new Regex("^" + Regex.Escape(parts[0]).Replace(@"\*", ".*") + "$", RegexOptions.Singleline);
				typeName = type;
				pattern = value;
			}
		}

		/// <summary>
		/// Nothing waits for the end of initialization: the subscription applies as soon as it
		/// has a dictionary.
		/// </summary>
		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		internal bool Matches(string path, object value)
		{
			if (!glob.IsMatch(path))
				return false;
			if (typeName == null)
				return true;
			for (Type type = value == null ? null : value.GetType(); type != null; type = type.BaseType)
			{
				if (type.FullName == typeName)
					return true;
			}
			return false;
		}

		internal void OnNotified(SubscriptionEventArgs e)
		{
			if (Notified != null)
				Notified(this, e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Dictionary = null;
			base.Dispose(disposing);
		}
	}
}
