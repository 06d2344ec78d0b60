using System;

namespace TransStructures
{
    /// <summary>
    /// A message: Header (TransHdr), then the body: HeaderBody (TransHdrBody) and the data.
    /// On the wire: UTF8 bytes of ToString() followed by BufData; BodyLength = 16 + data length.
    /// </summary>
    public class TransEMVMsg
    {
        public TransHdr Header;
        public TransHdrBody HeaderBody;
        /// <summary>The data as text (received messages).</summary>
        public string Data = "";
        /// <summary>The data bytes.</summary>
        public byte[] BufData;

        /// <summary>A message with no data (end / failed session, or a reply built by the host).</summary>
        public TransEMVMsg(int msgType, int msgId)
        {
            Header = new TransHdr();
            Header.MessageCode = msgType;
            Header.MessageID = msgId;
            HeaderBody = new TransHdrBody();
        }
        /// <summary>A received message: body is the body text (single-byte decoding), buf the whole
        /// buffer read, bodyOffset where the body starts in it.</summary>
        public TransEMVMsg(TransHdr hdr, string body, byte[] buf, int bodyOffset)
        {
            int lenBody = TransHdrBody.GetLength();
            Header = hdr;
            body = body ?? "";
            HeaderBody = new TransHdrBody(body.Length > lenBody ? body.Substring(0, lenBody) : body);
            Data = body.Length > lenBody ? body.Substring(lenBody) : "";
            int start = bodyOffset + lenBody;
            int len = buf == null ? 0 : Math.Min(hdr.BodyLength, buf.Length - bodyOffset) - lenBody;
            BufData = new byte[Math.Max(len, 0)];
            if (len > 0)
                Array.Copy(buf, start, BufData, 0, len);
        }

        /// <summary>The entry of TransHdrBody.AppCode for this message's code and app id (else the
        /// first entry with this app id), null when unknown.</summary>
        public MsgDetails MsgDtl
        {
            get
            {
                if (Header == null || HeaderBody == null)
                    return null;
                return TransHdrBody.AppCode.Find(m => (int)m.MsgCode == Header.MessageCode && (int)m.AppCode == HeaderBody.AppMsgId)
                    ?? TransHdrBody.AppCode.Find(m => (int)m.AppCode == HeaderBody.AppMsgId);
            }
        }

        /// <summary>The data sent after the header body; requests build theirs here.</summary>
        protected virtual byte[] BuildData()
        {
            return BufData;
        }

        /// <summary>Builds BufData, sets BodyLength and returns header + header body.</summary>
        public override string ToString()
        {
            BufData = BuildData();
            Header.BodyLength = TransHdrBody.GetLength() + (BufData == null ? 0 : BufData.Length);
            return Header.ToString() + HeaderBody.ToString();
        }

        /// <summary>One line on a message to send (its data as text), "" when it has no data or
        /// carries card data.</summary>
        public string ToLogString()
        {
            if (BufData == null || BufData.Length == 0 || MsgUtils.HasCardData(this))
                return "";
            return "App " + HeaderBody.AppMsgId + " Seq " + HeaderBody.MsgSeq + ": " + MsgUtils.ToLogText(BufData, 300);
        }

        /// <summary>One line on a received body (no card data).</summary>
        public string ReceiveMessageToLogString(string body)
        {
            string s = HeaderBody.ToString();
            if (!string.IsNullOrEmpty(Data) && !MsgUtils.HasCardData(this) && Header.MessageCode != (int)MsgCode.Manpik_1600)
                s += " " + MsgUtils.ToLogText(Data, 300);
            return s + " (" + (body == null ? 0 : body.Length) + ")";
        }

        /// <summary>Deep copy (header, header body, data, buffer).</summary>
        public TransEMVMsg Clone()
        {
            TransEMVMsg m = (TransEMVMsg)MemberwiseClone();
            m.Header = Header == null ? null : Header.Copy();
            m.HeaderBody = HeaderBody == null ? null : HeaderBody.Copy();
            m.BufData = BufData == null ? null : (byte[])BufData.Clone();
            return m;
        }
    }

    public static class MsgUtils
    {
        /// <summary>Short log text of a message's BufData: its length and first bytes, "" when none.</summary>
        public static string BufferToLog(TransEMVMsg msg, bool send)
        {
            if (msg == null || msg.BufData == null || msg.BufData.Length == 0)
                return "";
            string s = "Data (" + msg.BufData.Length + ")";
            if (HasCardData(msg))
                return s;
            return s + ": " + ToLogText(msg.BufData, 60);
        }

        /// <summary>Authorization (2000) and transaction records (1402) carry card data.</summary>
        internal static bool HasCardData(TransEMVMsg msg)
        {
            return msg.Header.MessageCode == (int)MsgCode.ConnectionReq_2000
                || msg.HeaderBody.AppMsgId == (int)AppMsgID.Transactions_1402;
        }
        /// <summary>The first max bytes as ASCII text, other bytes as '.'.</summary>
        internal static string ToLogText(byte[] b, int max)
        {
            char[] c = new char[Math.Min(b.Length, max)];
            for (int i = 0; i < c.Length; i++)
                c[i] = b[i] < 32 || b[i] > 126 ? '.' : (char)b[i];
            return new string(c) + (b.Length > max ? "..." : "");
        }
        /// <summary>The first max chars of s, control chars as '.'.</summary>
        internal static string ToLogText(string s, int max)
        {
            char[] c = s.Substring(0, Math.Min(s.Length, max)).ToCharArray();
            for (int i = 0; i < c.Length; i++)
                if (char.IsControl(c[i]))
                    c[i] = '.';
            return new string(c) + (s.Length > max ? "..." : "");
        }
        /// <summary>v zero-padded to len digits (rightmost len digits when longer).</summary>
        internal static string Num(long v, int len)
        {
            string s = Math.Abs(v).ToString().PadLeft(len, '0');
            return s.Substring(s.Length - len);
        }
        /// <summary>s padded right with spaces to len chars (cut when longer).</summary>
        internal static string Str(string s, int len)
        {
            return (s ?? "").PadRight(len).Substring(0, len);
        }
        /// <summary>True when every char of s is a digit.</summary>
        internal static bool IsDigits(string s)
        {
            foreach (char c in s)
                if (c < '0' || c > '9')
                    return false;
            return true;
        }
        /// <summary>The number in s[start, start + len), 0 when missing or not a number.</summary>
        internal static int ToInt(string s, int start, int len)
        {
            int v;
            if (s == null || s.Length < start + len || !int.TryParse(s.Substring(start, len).Trim(), out v))
                return 0;
            return v;
        }
        /// <summary>Reads len ASCII digits of d at pos into v; false when short or not digits.</summary>
        internal static bool ReadNum(byte[] d, ref int pos, int len, out long v)
        {
            v = 0;
            if (d == null || d.Length < pos + len)
                return false;
            for (int i = 0; i < len; i++, pos++)
            {
                if (d[pos] < '0' || d[pos] > '9')
                    return false;
                v = v * 10 + (d[pos] - '0');
            }
            return true;
        }
    }
}
