/*
 * A topmost wait dialog whose progress bar starts hidden (the designer sets it invisible) until
 * showProgress is called.
 */
using System;
using System.Windows.Forms;

namespace AutoUpdate
{
    public partial class waitForm : Form
    {
        public waitForm(Boolean hideProgress = false)
        {
            InitializeComponent();
            this.progressBar.Value = 0;
            if (hideProgress)
            {
                this.progressBar.Hide();
            }
        }

        /// <summary>
        /// The bar keeps its default 0–100 range, so values are clamped first: for example, 150
        /// becomes 100 and -5 becomes 0.
        /// </summary>
        public void setProgress(int theProgress)
        {
            if (theProgress < 0)
            {
                theProgress = 0;
            }
            else if (theProgress > 100) 
            {
                theProgress = 100;
            }

            this.progressBar.Value = theProgress;
        }

        public void setTitle(string theTitle)
        {
            this.Text = theTitle;

        }

        public void showProgress()
        {
            this.progressBar.Show();

        }

        public void hideProgress()
        {
            this.progressBar.Hide();

        }

    }
}
