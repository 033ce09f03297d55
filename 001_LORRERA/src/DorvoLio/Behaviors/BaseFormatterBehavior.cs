/*
 * Reformats an Entry's text as it changes: attaching hooks TextChanged, the handler passes the new
 * text through the subclass's ApplyTransform and writes the result back, and detaching unhooks it.
 */
using System;
using Xamarin.Forms;

namespace DorvoLio.Behaviors
{
	public abstract class BaseFormatterBehavior : Behavior<Entry>
	{
		protected override void OnAttachedTo(Entry bindable)
		{
			bindable.TextChanged += OnEntryTextChanged;

			base.OnAttachedTo(bindable);
		}

		protected override void OnDetachingFrom(Entry bindable)
		{
			bindable.TextChanged -= OnEntryTextChanged;

			base.OnDetachingFrom(bindable);
		}

		void OnEntryTextChanged(object sender, TextChangedEventArgs args)
		{
			var value = args.NewTextValue ?? "";
			var newValue = value;
			// If ApplyTransform throws, the typed text is written back unchanged.
			try
			{
				newValue = ApplyTransform(value);
			}
			catch (Exception)
			{

			}
			(sender as Entry).TextChanged -= OnEntryTextChanged;
			(sender as Entry).Text = newValue;
			(sender as Entry).TextChanged += OnEntryTextChanged;
		}

		protected abstract string ApplyTransform(string value);
	}
}
