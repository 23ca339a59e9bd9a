/*
 * Shows the StrDump text in a read-only multiline box when the form loads. StrDump must be set
 * before the form is shown, and the Close button closes the form.
 */
using System;
using System.Windows.Forms;

namespace W509e16
{
	public partial class FormDump : Form
	{
		private string m_strDump;
	    public string StrDump
		{
			get { return m_strDump; }
			set { m_strDump = value; }
		}
		public FormDump()
		{
			InitializeComponent();
		}

		private void FormDump_Load(object sender, EventArgs e)
		{
			textBoxDump.Text = StrDump;
		}

		private void buttonClose_Click(object sender, EventArgs e)
		{
			Close();
		}
	}
}
