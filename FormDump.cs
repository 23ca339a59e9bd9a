/*
 * Read-only dump dialog: the caller sets StrDump before the form loads, because the Load handler
 * copies it into the text box only once; the button closes the form.
 */
using System;
using System.Windows.Forms;

namespace W509CS
{
    public partial class FormDump : Form
    {
        public FormDump()
        {
            InitializeComponent();
        }

        public string StrDump
        {
            get { return strDump; }
            set { strDump = value; }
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
