// Stand-in for the MSMQ client (System.Messaging), a Windows service that is not to be had here.
// Each queue is a folder under the folder named by MSMQ_ROOT (else <temp>/msmq); each sent message
// is a new file there, numbered in order, holding the message's body.
using System;
using System.IO;

namespace System.Messaging
{
    public class Message
    {
        public object Body { get; set; }
        public string Label { get; set; }
        public Stream BodyStream { get; set; } = new MemoryStream();
    }

    public class MessageQueue
    {
        private string strFolder;

        public MessageQueue(string strPath)
        {
            string strRoot = Environment.GetEnvironmentVariable("MSMQ_ROOT") ?? Path.Combine(Path.GetTempPath(), "msmq");
            strFolder = Path.Combine(strRoot, strPath.Replace('\\', '/'));
        }

        public void Send(Message oMessage)
        {
            Directory.CreateDirectory(strFolder);
            string strFile = Path.Combine(strFolder, (Directory.GetFiles(strFolder).Length + 1).ToString("D6") + ".msg");
            using (FileStream oFile = File.Create(strFile))
            {
                oMessage.BodyStream.Position = 0;
                oMessage.BodyStream.CopyTo(oFile);
            }
        }
    }
}
