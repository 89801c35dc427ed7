/*
 * Describes one download task: its ID, source URL, title and where the file is saved, with
 * FullName joining the folder and the file name.
 */
using System.IO;

public class TaskInfo
{
    private string id = "";
    public string ID
    {
        get { return id; }
        set { id = value; }
    }
    private string url = "";
    public string URL
    {
        get { return url; }
        set { url = value; }
    }
    public string Title { get; set; }
    private  string filename;
    public string FileName
    {
        get { return filename; }
        set { filename = value; }
    }
    private string filepath;
    public string FilePath
    {
        get { return filepath; }
        set { filepath = value; }
    }
    /// <summary>
    /// full path file
    /// </summary>
    public string FullName
    {
        get
        {
            // Joined with the platform separator, so "dl" and "a.zip" give dl\a.zip on Windows;
            // HttpFile appends .partial to this path while downloading.
            return filepath + Path.DirectorySeparatorChar + filename;
        }
    }
}
