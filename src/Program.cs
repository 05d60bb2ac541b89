/*
 * Starts Windows Forms with visual styles and runs one SnapForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace SnapZones
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run( new SnapForm() );
		}
	}
}
