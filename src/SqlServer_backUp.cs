/*
 * Backs up the IEDP SQL Server database to a .bak file in a folder the user picks. On Load, the
 * folder box is filled from the configuration key IEDP_SQLSERVER_BACKPTH. After each backup
 * attempt, btnDone_Click writes the chosen folder back under that key. btnDone_Click builds a
 * timestamped file name and passes it to DoBackUp. DoBackUp opens its own connection, switches to
 * master, runs BACKUP DATABASE and reports any error through a modal FeedBackFailed dialog.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Data.SqlClient;
using PeldaLin.IEDP.BaseClasses;
using PeldaLin.IEDP.AppConfigService;
using PeldaLin.IEDP.DataProveder.Service;

namespace PeldaLin.IEDP.BackUpWorkControl
{
    [PlugRedenType(PeldaLin.IEDP.BaseClasses.PlugRedenType.Redened)]
    public class SqlServer_backUp : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label label1;
        private TextBox textSelPath;
        private Button btn_SelPath;
        private Button btnDone;
        private Button btnCancel;

        /// <summary>
        /// Read from the shared data provider in the constructor; DoBackUp opens a new connection
        /// from it on each backup.
        /// </summary>
        private string conncstring = string.Empty;

        public SqlServer_backUp()
        {
            InitializeComponent();
            conncstring = Singleton<DataProviderService>.Instance.GetConnectionString();           
        }

        private void btn_SelPath_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog openFile = new FolderBrowserDialog();
            // Rooting the dialog at MyComputer lets the user browse every drive.
            openFile.RootFolder = Environment.SpecialFolder.MyComputer;
            openFile.Description = "请选择一个数据库备份目录：";
            if (openFile.ShowDialog() == DialogResult.OK)
            {
                textSelPath.Text = openFile.SelectedPath;
            }
        }

        /// <summary>
        /// 执行数据库备份
        /// </summary>
        private void DoBackUp(string backUpFile)
        {
            // If the timestamped name already exists, a random name in the same folder is tried
            // once. If that name also exists, the backup is abandoned with a message.
            string thebakfile = backUpFile;
            if (System.IO.File.Exists(backUpFile))
            {
                thebakfile = System.IO.Path.GetDirectoryName(backUpFile) + "\\" + System.IO.Path.GetRandomFileName() + ".bak";
                if (System.IO.File.Exists(thebakfile))
                {
                    MessageBox.Show("不能创建备份文件，因为此文件已经存在！", "数据库备份", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            SqlConnection cn = new SqlConnection(conncstring);
            try
            {
                cn.Open();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message); return;
            }
            SqlCommand command = new SqlCommand();
            command.Connection = cn;
            command.CommandType = CommandType.Text;
            command.CommandText = "use master";
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception exc)
            {
                ShowError(exc.Message); if (cn != null) { cn.Close(); } return;
            }
            UpdateProgress.Begin(); UpdateProgress.SetMessage("正在备份数据库，请稍候。");
            // backup IEDP databases to the .bak file
            command.CommandText = "BACKUP DATABASE IEDP TO DISK=@disk";
            // The path is passed as a parameter, and the SQL Server instance resolves it on its
            // own machine, so the folder must exist and be writable there.
            command.Parameters.AddWithValue("@disk", thebakfile);
            bool reval = true;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception exbak)
            {
                UpdateProgress.End();
                ShowError(exbak.Message); if (cn != null) { cn.Close(); } reval = false;
            }
            UpdateProgress.End();
            if (cn != null) { cn.Close(); }
            // reval turns false only when BACKUP threw; the error dialog has already been shown by
            // then.
            if (reval)
            {
                MessageBox.Show("数据库备份成功！", "数据库备份", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void ShowError(string errmsg)
        {
            FeedBackFailed failedForm = new FeedBackFailed(errmsg);
            failedForm.ShowDialog();
            failedForm.Dispose();
        }

        private void btnDone_Click(object sender, EventArgs e)
        {
            // textSelPath is read-only, so it is filled only by the folder dialog or by the saved
            // setting at Load.
            if (string.IsNullOrEmpty(textSelPath.Text))
            {
                MessageBox.Show("请指定一个备份目录！ ", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            //组合文件名
            string backFileName = textSelPath.Text + "\\IEDP_BACKUP_SLSERVER_" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak";
            this.DoBackUp(backFileName);
            //修改配置文件
            ApplicationCfg ainst = Singleton<ApplicationCfg>.Instance;
            // DoBackUp reports no result, so the folder is saved even when the backup failed.
            ainst.ModefyElement("IEDP_SQLSERVER_BACKPTH", textSelPath.Text);

        }

        private void SqlServer_backUp_Load(object sender, EventArgs e)
        {
            ApplicationCfg ainst = Singleton<ApplicationCfg>.Instance;
            string thepth = string.Empty;
            try
            {
                // Any exception from reading the key, such as a missing entry, is swallowed. The
                // box then stays empty and the user must browse.
                thepth = ainst.GetValue("IEDP_SQLSERVER_BACKPTH");
            }
            catch { }
            if (!string.IsNullOrEmpty(thepth))
            {
                textSelPath.Text = thepth;
            }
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
            this.textSelPath = new System.Windows.Forms.TextBox();
            this.btn_SelPath = new System.Windows.Forms.Button();
            this.btnDone = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(16, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(89, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "选择备份目录：";
            // 
            // textSelPath
            // 
            this.textSelPath.Location = new System.Drawing.Point(18, 51);
            this.textSelPath.Name = "textSelPath";
            this.textSelPath.ReadOnly = true;
            this.textSelPath.Size = new System.Drawing.Size(354, 21);
            this.textSelPath.TabIndex = 1;
            // 
            // btn_SelPath
            // 
            this.btn_SelPath.Location = new System.Drawing.Point(392, 51);
            this.btn_SelPath.Name = "btn_SelPath";
            this.btn_SelPath.Size = new System.Drawing.Size(75, 23);
            this.btn_SelPath.TabIndex = 2;
            this.btn_SelPath.Text = "浏览";
            this.btn_SelPath.UseVisualStyleBackColor = true;
            this.btn_SelPath.Click += new System.EventHandler(this.btn_SelPath_Click);
            // 
            // btnDone
            // 
            this.btnDone.Location = new System.Drawing.Point(137, 95);
            this.btnDone.Name = "btnDone";
            this.btnDone.Size = new System.Drawing.Size(75, 23);
            this.btnDone.TabIndex = 3;
            this.btnDone.Text = "备份";
            this.btnDone.UseVisualStyleBackColor = true;
            this.btnDone.Click += new System.EventHandler(this.btnDone_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(297, 95);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // SqlServer_backUp
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(488, 142);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnDone);
            this.Controls.Add(this.btn_SelPath);
            this.Controls.Add(this.textSelPath);
            this.Controls.Add(this.label1);
            this.MaximizeBox = false;
            this.Name = "SqlServer_backUp";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "数据库备份";
            this.Load += new System.EventHandler(this.SqlServer_backUp_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }       
    }
}
