using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;

namespace aspnet_genvistadb
{
	/// <summary>
	/// Runs the wizard in the background and shows its steps, a group each, in the list that
	/// the reported event args update.
	/// </summary>
	internal class WizardForm : Form
	{
		internal readonly ListView List = new ListView();
		private readonly BackgroundWorker _worker = new BackgroundWorker();

		public WizardForm(string destinationFileName, XmlDocument schemaDom)
		{
			this.Text = "aspnet_genvistadb - " + destinationFileName;
			this.Width = 600;
			this.List.Dock = DockStyle.Fill;
			this.List.View = View.Details;
			this.List.CheckBoxes = true;
			// The first column holds the check box; T, P and C are the sub-items CreateItem makes.
			this.List.Columns.Add("", 30);
			this.List.Columns.Add("Step", 340);
			this.List.Columns.Add("Progress", 90);
			this.List.Columns.Add("Count", 90);
			// A double click activates the item under the mouse.
			this.List.ItemActivate += delegate { this.ToggleStep(this.List.FocusedItem); };
			this.Controls.Add(this.List);

			this._worker.WorkerReportsProgress = true;
			this._worker.DoWork += delegate { VistaDBWizard.DoWizard(destinationFileName, schemaDom, this._worker.ReportProgress); };
			this._worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e) { this.ShowProgress(e.UserState); };
			this._worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
			{
				this.Text = "aspnet_genvistadb - " + ((e.Error == null) ? "finished" : e.Error.Message);
			};
			this.Load += delegate { this._worker.RunWorkerAsync(); };
		}

		/// <summary>
		/// Applies one report to the list, then writes the progress kept in the tags of every
		/// item, and on each step with sub-steps how many of them are done.
		/// </summary>
		internal void ShowProgress(object userState)
		{
			((VistaDBWizard.StepChangedEventArgs)userState).UpdateListView(this.List);

			foreach (ListViewGroup group in this.List.Groups)
			{
				ListViewItem step = (ListViewItem)group.Tag;
				int done = 0;
				foreach (ListViewItem item in group.Items)
				{
					item.SubItems["P"].Text = item.SubItems["P"].Tag + "%";
					if (item != step && item.Checked)
						done++;
				}
				if (group.Items.Count > 1)
					step.SubItems["C"].Text = done + "/" + (group.Items.Count - 1);
			}
		}

		/// <summary>
		/// Opens a step that has sub-steps, showing them under it, or closes it again.
		/// </summary>
		internal void ToggleStep(ListViewItem step)
		{
			if (step == null || step.Group == null || step.Group.Tag != step || step.Group.Items.Count < 2)
				return;

			bool open = ((ProgressDisplayState)step.Tag != ProgressDisplayState.Open);
			for (int index = 1; index < step.Group.Items.Count; index++)
			{
				ListViewItem item = step.Group.Items[index];
				if (open)
					this.List.Items.Insert(step.Index + index, item);
				else
				{
					// Leaving the list takes the item out of its group too, so it goes back there.
					this.List.Items.Remove(item);
					step.Group.Items.Insert(index, item);
				}
			}
			step.Tag = open ? ProgressDisplayState.Open : ProgressDisplayState.Closed;
		}
	}
}
