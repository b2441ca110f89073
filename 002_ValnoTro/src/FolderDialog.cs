using System.Windows.Forms.Design;

/// <summary>
/// Derives from FolderNameEditor, whose protected nested FolderBrowser it once used. Mono leaves
/// FolderBrowser.ShowDialog unimplemented, so the browser is the WinForms FolderBrowserDialog.
/// </summary>
public class FolderDialog : FolderNameEditor
{
    System.Windows.Forms.FolderBrowserDialog fDialog = new System.Windows.Forms.FolderBrowserDialog();

    public FolderDialog()
    {
    }
    public System.Windows.Forms.DialogResult DisplayDialog()
    {
        // Uses a fixed default prompt when the caller gives none.
        return DisplayDialog("请选择一个文件夹");
    }
    public System.Windows.Forms.DialogResult DisplayDialog(string description)
    {
        // The description is set again on every call, so the last prompt passed in applies to the
        // next display.
        fDialog.Description = description;
        return fDialog.ShowDialog();
    }
    public string Path
    {
        // Read this after the dialog returns; it reflects the browser's current selection.
        get { return fDialog.SelectedPath; }
    }
    ~FolderDialog()
    {
        fDialog.Dispose();
    }
}
