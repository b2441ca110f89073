using System.Windows.Forms.Design;

/// <summary>
/// Derives from FolderNameEditor because FolderBrowser is a protected nested class of it and can
/// only be reached from a subclass.
/// </summary>
public class FolderDialog : FolderNameEditor
{
    FolderBrowser fDialog = new System.Windows.Forms.Design.FolderNameEditor.FolderBrowser();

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
        get { return fDialog.DirectoryPath; }
    }
    ~FolderDialog()
    {
        fDialog.Dispose();
    }
}
