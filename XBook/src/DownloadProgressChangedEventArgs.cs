/*
 * Reports the state of one HttpFile file download: byte counts, start time, the task object, and
 * which of complete, canceled or error ended it, with none of them set on an ordinary progress
 * report.
 */
using System;

public class DownloadProgressChangedEventArgs : EventArgs
{
    private object info;
    public object Info
    {
        get { return info; }
        set { info = value; }
    }
    public DownloadProgressChangedEventArgs(string id, bool iscomplete, bool iscanceled, bool iserror, long totalbytes, long receivedbytes, DateTime starttime, object taskinfo)
    {
        this.ID = id;
        this.IsComplete = iscomplete;
        this.IsCanceled = iscanceled;
        this.IsError = iserror;
        this.TotalBytes = totalbytes;
        info = taskinfo;
        this.ReceivedBytes = receivedbytes;
        this.StartTime = starttime;
    }


    public int PercentComplete
    {
        get {
            // -1 marks an unknown total. Otherwise the percentage is truncated integer math done
            // in long before the cast, so 250000 of 1000000 bytes gives 25.
            if (TotalBytes == -1)
            {
                return -1;
            }
            return (int)(ReceivedBytes * 100 / TotalBytes);
        }
    }
    public bool IsComplete { private set; get; }
    public bool IsCanceled { private set; get; }
    public bool IsError { private set; get; }
    public string ID { private set; get; }
    public long TotalBytes { private set; get; }
    public long ReceivedBytes { private set; get; }
    public DateTime StartTime { private set; get; }
}
