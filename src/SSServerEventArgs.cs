/*
 * Event data carrying one read-only string, settable only inside the assembly.
 */
using System;
using System.Security.Cryptography;


public class SSServerEventArgs : EventArgs
{

    public readonly string What;

    internal SSServerEventArgs(string aWhat)
    {
        What = aWhat;
    }
}
