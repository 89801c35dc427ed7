/*
 * Carries one HttpFile DataArrival notification: the text of the latest chunk, whether the request
 * has finished, the request ID and a progress percentage, plus the whole decoded body or the error
 * text once it has finished.
 */
using System;

public class DataArrivalEventArgs : EventArgs
{
    private int mProgress;
    public int Progress
    {
        get { return mProgress; }
    }
    private string mID = "";
    public string ID
    {
        get { return mID; }
    }
    private object info;
    public object Info
    {
        get { return info; }
        set { info = value; }
    }
    /// <summary>
    /// Of the two constructors, only this one sets FinalResult and only the other one sets Info;
    /// each leaves the other field null.
    /// </summary>
    public DataArrivalEventArgs(string Data, bool Complete, string id, int progress, string result = null)
    {
        mRecievedData = Data;
        mIsComplete = Complete;
        mID = id;
        mProgress = progress;
        finalResult = result;
    }

    public DataArrivalEventArgs(string Data, bool Complete, string id, int progress, object taskinfo)
    {
        mRecievedData = Data;
        mIsComplete = Complete;
        mID = id;
        mProgress = progress;
        info = taskinfo;
    }

    private string mRecievedData;
    private string finalResult;
    private bool mIsComplete;

    public string RecievedData
    {
        get {return mRecievedData; }
    }
    public string FinalResult
    {
        get { return finalResult; }
    }
    public bool IsComplete
    {
        get { return mIsComplete; }
    }


}
