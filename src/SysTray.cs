/*
 * Wraps a NotifyIcon and the form it belongs to. The icon shown is picked from a list by index, so
 * IconImageList must be set before IconIndex; assigning the list reapplies the stored index, which
 * starts at 0. DestroyHandle disposes both the icon and the form.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("PlayOn.Tests")]

namespace WelsaRio
{
	// The tray icon: a NotifyIcon that shows one icon of a list, with the hidden form it belongs to.
	class SysTray
	{
		private Form form;
		private NotifyIcon notifyIcon = new NotifyIcon();
		private ArrayList iconImageList;
		private int iconIndex;

		internal SysTray(Form form)
		{
			this.form = form;
		}

		internal string ToolTipText
		{
			get { return notifyIcon.Text; }
			set { notifyIcon.Text = value; }
		}

		internal ArrayList IconImageList
		{
			set { iconImageList = value; IconIndex = iconIndex; }
		}

		internal int IconIndex
		{
			get { return iconIndex; }
			// The index isn't bounds-checked here: with no list set this fails on null, and an
			// index past the list's end makes ArrayList throw ArgumentOutOfRangeException.
			set { iconIndex = value; notifyIcon.Icon = (Icon)iconImageList[value]; }
		}

		internal ContextMenu Menu
		{
			get { return notifyIcon.ContextMenu; }
			set { notifyIcon.ContextMenu = value; }
		}

		internal event EventHandler DoubleClick
		{
			add { notifyIcon.DoubleClick += value; }
			remove { notifyIcon.DoubleClick -= value; }
		}

		internal bool ShowInSysTray
		{
			get { return notifyIcon.Visible; }
			set { notifyIcon.Visible = value; }
		}

		internal void DestroyHandle()
		{
			notifyIcon.Dispose();
			form.Dispose();
		}
	}
}
