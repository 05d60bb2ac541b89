/*
 * Builds the one window that collects a directory, a maximum snap distance and two NOO-zone
 * options, and on Run hands them to SingleZoneSnapper in one synchronous call on the UI thread.
 * Text reaches the window through the static AddOutputText, which writes to whichever SnapForm was
 * constructed most recently.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SnapZones
{
	public class SnapForm : Form
	{
		/// <summary>
		/// Each constructor call overwrites this, so it always points at the newest SnapForm.
		/// AddOutputText needs a form to have been constructed first.
		/// </summary>
		private static SnapForm openForm;

		/// <summary>
		/// The tests set these controls and press runButton directly, and they assert the starting
		/// values given in the constructor.
		/// </summary>
		public TextBox directoryTextBox = new TextBox();
		public NumericUpDown maxSnapDistanceMeters = new NumericUpDown();
		public CheckBox procNOOZonesCheckBox = new CheckBox();
		public CheckBox nooZonesAddLengthCheckBox = new CheckBox();
		public Button runButton = new Button();
		public TextBox outputTextBox = new TextBox();

		public SnapForm()
		{
			Text = "SnapZones";
			ClientSize = new Size( 640, 480 );

			Label directoryLabel = new Label();
			directoryLabel.Text = "Directory (holding zones_current and segments_current; empty for the current directory):";
			directoryLabel.SetBounds( 10, 10, 620, 20 );
			directoryTextBox.SetBounds( 10, 32, 620, 22 );

			Label snapLabel = new Label();
			snapLabel.Text = "Maximum snap distance (m):";
			snapLabel.SetBounds( 10, 66, 180, 20 );
			maxSnapDistanceMeters.SetBounds( 190, 64, 100, 22 );
			maxSnapDistanceMeters.DecimalPlaces = 2;
			// This raises the NumericUpDown default maximum of 100. Minimum stays at its default
			// of 0, so a negative distance cannot be entered.
			maxSnapDistanceMeters.Maximum = 1000000;
			maxSnapDistanceMeters.Value = 10;

			procNOOZonesCheckBox.Text = "Process NOO zones";
			procNOOZonesCheckBox.SetBounds( 10, 96, 300, 22 );
			nooZonesAddLengthCheckBox.Text = "NOO zones count toward length totals";
			nooZonesAddLengthCheckBox.SetBounds( 10, 120, 300, 22 );

			runButton.Text = "Run";
			runButton.SetBounds( 10, 150, 100, 28 );
			runButton.Click += new EventHandler( runButton_Click );

			outputTextBox.Multiline = true;
			outputTextBox.ReadOnly = true;
			outputTextBox.ScrollBars = ScrollBars.Both;
			// Long tab-separated log lines scroll sideways rather than wrapping.
			outputTextBox.WordWrap = false;
			outputTextBox.SetBounds( 10, 186, 620, 284 );
			// Anchoring on all four sides makes the output box grow and shrink with the window.
			outputTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

			Controls.AddRange( new Control[] { directoryLabel, directoryTextBox, snapLabel, maxSnapDistanceMeters, procNOOZonesCheckBox, nooZonesAddLengthCheckBox, runButton, outputTextBox } );
			openForm = this;
		}

		private void runButton_Click( object sender, EventArgs e )
		{
			// The run blocks the UI thread until RunSingleSnapping returns. The decimal Value is
			// converted to double for it.
			SingleZoneSnapper snapper = new SingleZoneSnapper();
			snapper.RunSingleSnapping( directoryTextBox.Text, (double)maxSnapDistanceMeters.Value, procNOOZonesCheckBox.Checked, nooZonesAddLengthCheckBox.Checked );
		}

		// adds one line to the open window's output box, and repaints it so progress shows during a run
		public static void AddOutputText( string s )
		{
			// Environment.NewLine gives CRLF on Windows, which is why the tests replace "\r\n"
			// with "\n" before comparing the box with the log file.
			openForm.outputTextBox.AppendText( s + Environment.NewLine );
			// The click handler holds the UI thread, so the box would otherwise repaint only after
			// the run returns.
			openForm.outputTextBox.Refresh();
		}
	}
}
