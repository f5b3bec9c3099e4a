/*
 * Drives the backup and restore forms end to end on a single-threaded apartment thread, pressing
 * their buttons with PerformClick and answering every modal dialog from a WinForms timer. A static
 * constructor starts the TDS server once, on the port of the IEDP connection string, over one data
 * folder that all tests share. Most tests create their own GUID marker rows and backup folders and
 * assert only on those, because earlier tests leave rows and files behind. Results are checked in
 * three places: the dialog texts that Answer collects, the SQLite files of IEDP and msdb read
 * directly, and the rows of the restore form's list.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Mono.Data.Sqlite;
using PeldaLin.IEDP.AppConfigService;
using PeldaLin.IEDP.BackUpWorkControl;
using PeldaLin.IEDP.BaseClasses;
using PeldaLin.IEDP.DataProveder.Service;
using SqlServerStandIn;
using Xunit;

/// <summary>
/// The forms' buttons, clicked as a user would, against the SQL Server stand-in started here on
/// the port of App.config's connection string, with a fresh data folder.
/// </summary>
public class JobsTests
{
    const string BackedUp = "数据库备份成功！", Deleted = "所选的备份已经被删除！", InUse = "目前有用户连接到数据库";
    /// <summary>
    /// Data is created once per test run, so IEDP.db and msdb.db keep the rows of every earlier
    /// test; the file names follow the server's rule of database name plus .db.
    /// </summary>
    static readonly string Data = NewFolder(), Iedp = Path.Combine(Data, "IEDP.db"), Msdb = Path.Combine(Data, "msdb.db");
    static readonly string ConnectionString = Singleton<DataProviderService>.Instance.GetConnectionString();

    static JobsTests()
    {
        new TdsServer(int.Parse(new SqlConnectionStringBuilder(ConnectionString).DataSource.Split(',')[1]), Data).Start();
    }

    [Fact]
    public void BackUpWritesTheDatabaseToTheFolderAndKeepsTheFolder() => OnUiThread(() =>
    {
        string mark = Mark();
        string folder = NewFolder();
        Assert.Equal(new[] { BackedUp }, Click(Open<SqlServer_backUp>(), "btnDone", DialogResult.OK, folder));
        // Single proves that exactly one file was written into the fresh folder, named with the
        // form's IEDP_BACKUP_SLSERVER_ prefix.
        string file = Directory.GetFiles(folder, "IEDP_BACKUP_SLSERVER_*.bak").Single();
        // The backup file is itself a SQLite database, so the mark row written before the click
        // can be counted inside it.
        Assert.Equal(1L, Scalar(file, "SELECT count(*) FROM t WHERE v = @v", mark));
        Assert.Equal(1L, Scalar(Msdb, "SELECT count(*) FROM backupmediafamily WHERE physical_device_name = @v", Device(file)));
        // The folder is saved through ApplicationCfg and also appears literally in the .config
        // file, which is why a newly opened form shows it in textSelPath.
        Assert.Equal(folder, Singleton<ApplicationCfg>.Instance.GetValue("IEDP_SQLSERVER_BACKPTH"));
        Assert.Contains("key=\"IEDP_SQLSERVER_BACKPTH\" value=\"" + folder + "\"", File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
        Assert.Equal(folder, Open<SqlServer_backUp>().Controls["textSelPath"].Text);
    });

    [Fact]
    public void RestoreFormListsEachRecordedBackup() => OnUiThread(() =>
    {
        BackUp();
        List<string> recorded = new List<string>();
        using (SqliteConnection cn = Sqlite(Msdb))
        using (SqliteDataReader reader = new SqliteCommand("SELECT backup_finish_date, physical_device_name FROM backupmediafamily f JOIN backupset s ON f.media_set_id = s.media_set_id WHERE database_name = 'IEDP'", cn).ExecuteReader())
        {
            // Each expected row is the DateTime's default text, a space, then the device name, the
            // same shape that Rows builds from the list's first two columns; Assert.Equal also
            // checks their order.
            while (reader.Read()) { recorded.Add(reader.GetDateTime(0) + " " + reader.GetString(1)); }
        }
        Assert.Equal(recorded, Rows(Open<SqlServer_Restore>()));
    });

    [Fact]
    public void DeleteRemovesFileHistoryAndRow() => OnUiThread(() =>
    {
        string file = BackUp();
        // The ids are read before the delete, because the delete removes the rows that link the
        // file to them.
        string set = Scalar(Msdb, "SELECT backup_set_id FROM backupset WHERE media_set_id IN (SELECT media_set_id FROM backupmediafamily WHERE physical_device_name = @v)", Device(file)).ToString();
        string media = Scalar(Msdb, "SELECT media_set_id FROM backupset WHERE backup_set_id = @v", set).ToString();
        SqlServer_Restore form = Open<SqlServer_Restore>();
        Assert.Equal(new[] { "您确定是否删除选择的备份？", Deleted }, Click(form, "btnDelBack", DialogResult.Yes, Device(file)));
        Assert.False(File.Exists(file));
        Assert.Equal(0L, Scalar(Msdb, "SELECT (SELECT count(*) FROM backupset WHERE backup_set_id = @v) + (SELECT count(*) FROM backupfile WHERE backup_set_id = @v)", set));
        Assert.Equal(0L, Scalar(Msdb, "SELECT (SELECT count(*) FROM backupmediafamily WHERE media_set_id = @v) + (SELECT count(*) FROM backupmediaset WHERE media_set_id = @v)", media));
        Assert.DoesNotContain(Rows(form), r => r.EndsWith(Device(file)));
        Assert.DoesNotContain(Rows(Open<SqlServer_Restore>()), r => r.EndsWith(Device(file)));
    });

    [Fact]
    public void DeleteOfAFileThatCannotGoShowsTheErrorAndKeepsTheHistory() => OnUiThread(() =>
    {
        string file = BackUp();
        // A directory at the file's path makes the form's delete fail while the path still names
        // the recorded backup.
        File.Delete(file);
        Directory.CreateDirectory(file);
        List<string> seen = Click(Open<SqlServer_Restore>(), "btnDelBack", DialogResult.Yes, Device(file));
        Assert.Equal(2, seen.Count);
        Assert.StartsWith("FeedBackFailed", seen[1]);
        Assert.Contains(Path.GetFileName(file), seen[1]);
        Assert.True(Directory.Exists(file));
        Assert.Contains(Rows(Open<SqlServer_Restore>()), r => r.EndsWith(Device(file)));
    });

    [Fact]
    public void RestoreGivesIedpBackTheBackedUpContent() => OnUiThread(() =>
    {
        string mark = Mark();
        // The mark is in the backup but no longer in IEDP, so finding it there afterwards proves
        // the restore copied the file back.
        string file = BackUpThenRemove(mark);
        Assert.Equal(new[] { "您确定是否还原现有的数据库？", "您已经成功地还原了数据库，需要重新进入系统，请按<确认>按钮退出！" },
            Click(Open<SqlServer_Restore>(), "btnRestor", DialogResult.Yes, Device(file)));
        Assert.Equal(1L, Scalar(Iedp, "SELECT count(*) FROM t WHERE v = @v", mark));
    });

    [Fact]
    public void RestoreIsRefusedWhileAnotherConnectionIsOnIedp() => OnUiThread(() =>
    {
        string file = BackUp();
        string mark = Mark();
        // Pooling=false makes the server session last exactly as long as other stays open; that
        // session keeps IEDP as its current database, so the server's restore refuses.
        using (SqlConnection other = new SqlConnection(ConnectionString + ";Pooling=false"))
        {
            other.Open();
            List<string> seen = Click(Open<SqlServer_Restore>(), "btnRestor", DialogResult.Yes, Device(file));
            Assert.StartsWith(InUse, seen.Last());
        }
        // The mark was added after the backup, so its survival shows that IEDP was not replaced.
        Assert.Equal(1L, Scalar(Iedp, "SELECT count(*) FROM t WHERE v = @v", mark));
    });

    [Fact]
    public void ServerErrorOpensFeedBackFailedAndNoSuccess() => OnUiThread(() =>
    {
        string missing = Path.Combine(NewFolder(), "missing");
        // The missing folder makes the server's BACKUP fail with error 3201, and the only dialog
        // shown is FeedBackFailed carrying that message.
        Assert.StartsWith("FeedBackFailed Cannot open backup device '" + missing, Assert.Single(Click(Open<SqlServer_backUp>(), "btnDone", DialogResult.OK, missing)));
    });

    [Fact]
    public void WithoutFolderOrRowOnlyThePromptShows() => OnUiThread(() =>
    {
        string file = BackUp();
        SqlServer_backUp backup = Open<SqlServer_backUp>();
        backup.Controls["textSelPath"].Text = string.Empty;
        // These prompts end in a space, exactly as the forms write them.
        Assert.Equal(new[] { "请指定一个备份目录！ " }, Click(backup, "btnDone", DialogResult.OK, null));
        SqlServer_Restore restore = Open<SqlServer_Restore>();
        Assert.Equal(new[] { "请选择一个数据备份进行删除！ " }, Click(restore, "btnDelBack", DialogResult.OK, null));
        Assert.Equal(new[] { "请选择一个数据备份还原数据库！ " }, Click(restore, "btnRestor", DialogResult.OK, null));
        Assert.True(File.Exists(file));
    });

    [Fact]
    public void AnsweringNoChangesNothing() => OnUiThread(() =>
    {
        string mark = Mark();
        string file = BackUpThenRemove(mark);
        SqlServer_Restore form = Open<SqlServer_Restore>();
        // Answering No leaves the confirmation as the only dialog for each button.
        Assert.Single(Click(form, "btnDelBack", DialogResult.No, Device(file)));
        Assert.Single(Click(form, "btnRestor", DialogResult.No, Device(file)));
        Assert.True(File.Exists(file));
        Assert.Contains(Rows(Open<SqlServer_Restore>()), r => r.EndsWith(Device(file)));
        Assert.Equal(0L, Scalar(Iedp, "SELECT count(*) FROM t WHERE v = @v", mark));
    });

    static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "iedp-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Puts a new row into table t of IEDP and returns its value.</summary>
    static string Mark()
    {
        string mark = Guid.NewGuid().ToString("N");
        // The table is created on first use, and each mark is a fresh GUID, so a count of it is 0
        // or 1.
        Scalar(Iedp, "CREATE TABLE IF NOT EXISTS t (v TEXT); INSERT INTO t VALUES (@v)", mark);
        return mark;
    }

    /// <summary>Backs IEDP up into a new folder with the backup form; returns the file.</summary>
    static string BackUp()
    {
        string folder = NewFolder();
        Assert.Equal(new[] { BackedUp }, Click(Open<SqlServer_backUp>(), "btnDone", DialogResult.OK, folder));
        // The new folder holds nothing but this backup, so Single picks its file.
        return Directory.GetFiles(folder).Single();
    }

    /// <summary>Backs IEDP up, then removes the marked row from IEDP; returns the file.</summary>
    static string BackUpThenRemove(string mark)
    {
        string file = BackUp();
        Scalar(Iedp, "DELETE FROM t WHERE v = @v", mark);
        return file;
    }

    /// <summary>The name the backup form gave the file, as msdb and the restore form know it.</summary>
    static string Device(string file) => Path.GetDirectoryName(file) + "\\" + Path.GetFileName(file);

    static SqliteConnection Sqlite(string file)
    {
        SqliteConnection cn = new SqliteConnection("Data Source=" + file);
        cn.Open();
        return cn;
    }

    static object Scalar(string file, string sql, string v)
    {
        using (SqliteConnection cn = Sqlite(file))
        using (SqliteCommand command = new SqliteCommand(sql, cn))
        {
            command.Parameters.AddWithValue("@v", v);
            return command.ExecuteScalar();
        }
    }

    static T Open<T>() where T : Form, new()
    {
        T form = default(T);
        // The form is built and shown inside Answer, so any dialog it opens while loading is
        // answered OK instead of blocking the thread.
        Answer(() => { form = new T(); form.Show(); }, DialogResult.OK);
        return form;
    }

    static List<string> Rows(SqlServer_Restore form) =>
        ((ListView)form.Controls["listVBack"]).Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text).ToList();

    /// <summary>Sets the folder box (backup form) or picks the row of that file (restore form),
    /// clicks the button, and answers each dialog; returns what the dialogs said.</summary>
    static List<string> Click(Form form, string button, DialogResult answer, string pick)
    {
        // Controls[name] searches only the form's direct children, so textSelPath, listVBack and
        // the buttons must sit directly on the form.
        if (form is SqlServer_backUp && pick != null) { form.Controls["textSelPath"].Text = pick; }
        // Single throws unless exactly one list row shows pick as its device name.
        if (form is SqlServer_Restore && pick != null)
        {
            ((ListView)form.Controls["listVBack"]).Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == pick).Selected = true;
        }
        // PerformClick returns only after the click handler finishes, including any modal dialog
        // loops the handler runs.
        return Answer(() => ((Button)form.Controls[button]).PerformClick(), answer);
    }

    /// <summary>Runs the action, answering each modal dialog it opens: a message box with answer,
    /// FeedBackFailed by closing it. Returns each message box's text, or FeedBackFailed's.</summary>
    static List<string> Answer(Action action, DialogResult answer)
    {
        List<string> seen = new List<string>();
        // A WinForms timer ticks on this same thread even while a modal dialog's message loop runs
        // inside action, and that is how each dialog gets answered.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            // Modal forms whose DialogResult is still None are the unanswered dialogs; ToList
            // copies them first, because setting DialogResult closes a form and changes OpenForms.
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.DialogResult == DialogResult.None).ToList())
            {
                // A form with a private msgbox_text field is treated as a message box, and any
                // other as FeedBackFailed, whose textFeed box holds the error text.
                FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                seen.Add(text != null ? (string)text.GetValue(dialog) : "FeedBackFailed " + dialog.Controls["textFeed"].Text);
                // Setting DialogResult ends that dialog's modal loop; FeedBackFailed always gets
                // OK, whatever answer was asked for.
                dialog.DialogResult = text != null ? answer : DialogResult.OK;
            }
        };
        timer.Start();
        // The timer is stopped in finally, so it cannot answer dialogs that belong to later steps.
        try { action(); } finally { timer.Stop(); }
        return seen;
    }

    /// <summary>Runs a test's steps on a thread of their own, as the program's UI thread.</summary>
    static void OnUiThread(Action steps)
    {
        Exception error = null;
        // The exception is caught on this thread, and open forms are disposed even after a
        // failure, so the next test starts with no forms open.
        Thread thread = new Thread(() =>
        {
            try { steps(); } catch (Exception e) { error = e; }
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) { form.Dispose(); }
        });
        // WinForms forms and their dialogs need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace in the test
        // report.
        if (error != null) { ExceptionDispatchInfo.Capture(error).Throw(); }
    }
}
