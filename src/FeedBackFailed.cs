/*
 * A read-only error dialog. The constructor stores the message, and the Load handler copies it
 * into the multiline text box when the dialog is first shown, so the user can select and copy the
 * text to send on.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PeldaLin.IEDP.BackUpWorkControl
{
    public class FeedBackFailed : Form
    {
        private string msg;
        private System.ComponentModel.IContainer components = null;
        private Label label1;
        private TextBox textFeed;

        public FeedBackFailed(string msg)
        {
            InitializeComponent(); this.msg = msg;
        }

        /// <summary>
        /// Runs on Load, after InitializeComponent has created textFeed, so the stored message can
        /// be shown here.
        /// </summary>
        private void FeedBackFailed_Load(object sender, EventArgs e)
        {
            textFeed.Text = msg;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }       
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.textFeed = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(34, 19);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(359, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "数据库备份/恢复发生错误，您可能需要将以下信息发送给产品商：";
            // 
            // textFeed
            // 
            this.textFeed.Location = new System.Drawing.Point(36, 34);
            this.textFeed.Multiline = true;
            this.textFeed.Name = "textFeed";
            this.textFeed.ReadOnly = true;
            this.textFeed.Size = new System.Drawing.Size(480, 208);
            this.textFeed.TabIndex = 1;
            // 
            // FeedBackFailed
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.ClientSize = new System.Drawing.Size(556, 269);
            this.Controls.Add(this.textFeed);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "FeedBackFailed";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "数据备份/恢复";
            this.Load += new System.EventHandler(this.FeedBackFailed_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
