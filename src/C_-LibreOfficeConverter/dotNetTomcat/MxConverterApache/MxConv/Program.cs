/*
 * Entry point expecting source, target, status file and log directory as arguments; deletes the
 * old log, runs one conversion and swallows every exception.
 */
using System;
using System.Text;
using Word = NetOffice.WordApi;
using System.IO;


namespace MxConv
{
    class Program
    {
        static void Main(string[] args)
        {

            try
            {
                string logfile = args[3] + "\\DocConverterLog.txt";

                File.Delete(logfile);

                MxConvert mxConv = new MxConvert();
                mxConv.Convert(args[0], args[1], args[2], args[3]);

            }
            catch
            {
            }
        }
    }
}
