/*
 * Password dialog: setting TaskName rewrites the prompt label, and GetPassword returns the typed
 * text. OK and Cancel carry DialogResult values and are the form's AcceptButton and CancelButton,
 * so Enter and Escape close the dialog with those same results.
 */
using System;
using System.Windows.Forms;

namespace AutoMate.TaskCLIRuntime.UI
{
    /// <summary>
    /// Asks for the password of a protected task; OK accepts the text typed, Cancel skips the run.
    /// </summary>
    public class PasswordForm : Form
    {
        #region Public properties

        /// <summary>
        /// The task named in the prompt.
        /// </summary>
        public string TaskName
        {
            get { return taskName; }
            set
            {
                taskName = value;
                PromptLabel.Text = String.Format("Task \"{0}\" is password protected. Enter its password:", value);
            }
        }

        #endregion

        #region Constructors / deconstructors

        public PasswordForm()
        {
            InitializeComponent();
            // This must come after InitializeComponent, because the TaskName setter writes to
            // PromptLabel, which is created there.
            TaskName = string.Empty;
        }

        #endregion

        #region Public methods

        public string GetPassword()
        {
            // The text comes back as typed; PasswordChar only masks it on screen.
            return PasswordTextBox.Text;
        }

        #endregion

        private string taskName;

        #region Generated form code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.PromptLabel = new System.Windows.Forms.Label();
            this.PasswordTextBox = new System.Windows.Forms.TextBox();
            this.OKButton = new System.Windows.Forms.Button();
            this.CancelTaskButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // PromptLabel
            // 
            this.PromptLabel.AutoEllipsis = true;
            this.PromptLabel.Location = new System.Drawing.Point(12, 9);
            this.PromptLabel.Name = "PromptLabel";
            this.PromptLabel.Size = new System.Drawing.Size(300, 40);
            this.PromptLabel.TabIndex = 0;
            // 
            // PasswordTextBox
            // 
            this.PasswordTextBox.Location = new System.Drawing.Point(15, 52);
            this.PasswordTextBox.Name = "PasswordTextBox";
            this.PasswordTextBox.PasswordChar = '*';
            this.PasswordTextBox.Size = new System.Drawing.Size(297, 23);
            this.PasswordTextBox.TabIndex = 1;
            // 
            // OKButton
            // 
            this.OKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OKButton.Location = new System.Drawing.Point(156, 86);
            this.OKButton.Name = "OKButton";
            this.OKButton.Size = new System.Drawing.Size(75, 27);
            this.OKButton.TabIndex = 2;
            this.OKButton.Text = "OK";
            // 
            // CancelTaskButton
            // 
            this.CancelTaskButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelTaskButton.Location = new System.Drawing.Point(237, 86);
            this.CancelTaskButton.Name = "CancelTaskButton";
            this.CancelTaskButton.Size = new System.Drawing.Size(75, 27);
            this.CancelTaskButton.TabIndex = 3;
            this.CancelTaskButton.Text = "Cancel";
            // 
            // PasswordForm
            // 
            this.AcceptButton = this.OKButton;
            this.CancelButton = this.CancelTaskButton;
            this.ClientSize = new System.Drawing.Size(324, 125);
            this.Controls.Add(this.PromptLabel);
            this.Controls.Add(this.PasswordTextBox);
            this.Controls.Add(this.OKButton);
            this.Controls.Add(this.CancelTaskButton);
            this.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PasswordForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Task Password";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label PromptLabel;
        private System.Windows.Forms.TextBox PasswordTextBox;
        private System.Windows.Forms.Button OKButton;
        private System.Windows.Forms.Button CancelTaskButton;

        #endregion
    }
}
