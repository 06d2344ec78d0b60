// The clearing host's stand-in for TransEMV's tests and example, not the real host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using EmvTran;
using Model;
using TransStructures;

namespace HostStub
{
    public partial class HostServer
    {
        // Records are read by the library's own clsTran; the clear PAN (checked against the blacklist) starts
        // after UID 23 and MTI 4.
        const int PanAt = 27;
        // The field in error for each of clsTran.convertTranRecord's failure codes (index: minus the code):
        // base64, length, MTI, PAN, tran type, amount, currency, solek.
        static readonly int[] BadRecordField = { 0, 0, 1, 0, 2, 3, 4, 49, 59 };
        const int DownloadBlock = 4096;

        /// <summary>Answers one received message: a request starts an exchange, an ack gets the next reply.</summary>
        void Handle(Conn c, TransEMVMsg req)
        {
            List<TransEMVMsg> replies;
            string data = req.BufData == null ? "" : Encoding.ASCII.GetString(req.BufData);
            switch (req.Header.MessageCode + "/" + req.HeaderBody.AppMsgId)
            {
                case "2000/2000":
                    replies = Auth(data);
                    break;
                case "1000/1001":
                    replies = Batch(c, req);
                    break;
                case "1000/1004":
                    Log("רב ספק " + Num(Field(data, 0, 10)));
                    replies = new List<TransEMVMsg> { Done((int)MsgCode.CheckingCode_9999) };
                    break;
                case "1400/1401":
                    c.TranRetailer = Num(Field(data, 0, 10));
                    c.Records = new List<clsISO>();
                    Log("transactions header: retailer " + c.TranRetailer + " file " + Field(data, 10, 6) + " opened " + Field(data, 16, 8));
                    replies = new List<TransEMVMsg> { Done((int)MsgCode.TransactionCheckingMsg_1400) };
                    break;
                case "1400/1402":
                    replies = new List<TransEMVMsg> { TranBody(c, req.BufData) };
                    break;
                case "1400/1403":
                    replies = new List<TransEMVMsg> { AmountsCheck(c, data) };
                    break;
                case "1500/1501":
                    replies = Report(data);
                    break;
                case "1600/1601":
                    replies = Neg(c, data);
                    break;
                case "1700/1701":
                    replies = PinPad(data);
                    break;
                case "1800/1801":
                    replies = new List<TransEMVMsg> { DownloadList() };
                    break;
                case "1800/1803":
                    replies = DownloadFile(data);
                    break;
                default:
                    if (c.Pending.Count > 0 && IsAckOf(req, c.LastSent))
                    {
                        SendNext(c, req);
                        return;
                    }
                    if (req.Header.MessageCode == (int)MsgCode.DownloadReq_1800 && req.HeaderBody.AppMsgId == (int)AppMsgID.DownloadReceiveFile_1804)
                        replies = new List<TransEMVMsg> { Done((int)MsgCode.DownloadReq_1800) };
                    else
                    {
                        Log("unexpected message " + req.Header.MessageCode + "/" + req.HeaderBody.AppMsgId);
                        replies = new List<TransEMVMsg> { Refuse() };
                    }
                    break;
            }
            c.Pending = new Queue<TransEMVMsg>(replies);
            SendNext(c, req);
        }

        #region 2000 authorization
        List<TransEMVMsg> Auth(string b64)
        {
            int code = (int)MsgCode.ConnectionReq_2000, app = (int)AppMsgID.ConnectionReq_2000;
            byte[] rec = null;
            clsISO iso = null;
            int rc = b64.Trim() == "" ? -1 : new clsTran().convertTranRecord(b64, ref rec, ref iso);
            TransEMVMsg reply;
            if (rc < 0)
                reply = Make(code, app, 1, null, Failed, 5, BadRecordField[-rc]);
            else if (LoadBlacklist().Current.Contains(Encoding.ASCII.GetString(rec, PanAt, 19).Trim()))
                reply = Make(code, app, 1, null, Failed, 3, 2);
            else
            {
                string approval = (Convert.ToUInt32(Sha256Hex(rec).Substring(0, 8), 16) % 1000000).ToString("D6");
                reply = Make(code, app, 1, Encoding.ASCII.GetBytes(iso.uid + "000" + approval + iso.transAmount_04.value));
            }
            Log("auth: " + (reply.Header.Error == NoError ? "approved" : "refused, reason " + reply.HeaderBody.Reason + " field " + reply.HeaderBody.FieldInErr));
            return new List<TransEMVMsg> { reply };
        }
        #endregion

        #region 1000/1001 parameters
        List<TransEMVMsg> Batch(Conn c, TransEMVMsg req)
        {
            JENRInfo jenr;
            try
            {
                using (MemoryStream ms = new MemoryStream(req.BufData ?? new byte[0]))
                    jenr = (JENRInfo)new XmlSerializer(typeof(JENRInfo)).Deserialize(ms);
            }
            catch (Exception e)
            {
                Log("1001: bad JENR XML: " + e.Message);
                return new List<TransEMVMsg> { Refuse() };
            }
            c.Retailer = jenr.Retailer;
            Log("retailer " + jenr.Retailer);
            long counter = NextState(jenr.Retailer, "counter.txt");
            Blacklist bl = LoadBlacklist();
            int code = (int)MsgCode.TransactionSendMsg_1000;
            List<TransEMVMsg> r = new List<TransEMVMsg>();

            // The dynamic terminal parameters always exist; they carry the blacklist generation.
            DynamicMishudarMasofInfo dyn = ReadXml<DynamicMishudarMasofInfo>("DynamicMishudarMasof.xml") ?? new DynamicMishudarMasofInfo();
            dyn.BlackListGen = bl.Gen;
            dyn.HostDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            dyn.Version += bl.Gen + (dyn.download == "1" ? (int)counter : 0);
            if (dyn.Version > jenr.DynamicMishudarMasofVer)
                r.Add(Make(code, (int)AppMsgID.DynamicMishudarMasof_1002, 1, XmlBytes(dyn)));
            // The general parameters always exist; their record count follows the blacklist.
            ParammClalimInfo par = ReadXml<ParammClalimInfo>("ParammClalim.xml") ?? new ParammClalimInfo();
            par.num_of_neg_records = bl.Current.Count;
            par.Version += bl.Gen;
            if (par.Version > jenr.ParammClalimVer)
                r.Add(Make(code, (int)AppMsgID.ParammClalim_1003, 1, XmlBytes(par)));
            for (int i = 1; i <= 8; i++)
            {
                TkefimInfo tk = ReadXml<TkefimInfo>("Tkefim" + i + ".xml");
                DateTime have = DateTime.MinValue;
                if (jenr.repeatTkefimManpik != null && jenr.repeatTkefimManpik.Length >= i && jenr.repeatTkefimManpik[i - 1] != null)
                    have = jenr.repeatTkefimManpik[i - 1].TkefimFutureManpik;
                if (tk != null && tk.FutureDate > have)
                    r.Add(Make(code, (int)AppMsgID.Tkefim1_1059 + i - 1, 1, XmlBytes(tk)));
            }
            r.Add(Done((int)MsgCode.CheckingCode_9999));
            return r;
        }
        #endregion

        #region 1400 transactions
        TransEMVMsg TranBody(Conn c, byte[] d)
        {
            int code = (int)MsgCode.TransactionCheckingMsg_1400;
            if (c.Records == null)
            {
                c.Records = new List<clsISO>();
                c.TranRetailer = c.Retailer;
            }
            // BodyCount 4 | Count 4 | BlockTotal 14 | per record: RecLen 4 + record bytes
            string head = d == null || d.Length < 22 ? "" : Encoding.ASCII.GetString(d, 0, 22);
            long count = Num(Field(head, 4, 4));
            if (count < 0)
                return Refuse(code);
            int pos = 22;
            List<clsISO> recs = new List<clsISO>();
            for (int i = 0; i < count; i++)
            {
                long len = pos + 4 <= d.Length ? Num(Encoding.ASCII.GetString(d, pos, 4)) : -1;
                if (len < 0 || pos + 4 + len > d.Length)
                    return Refuse(code);
                // A record that does not convert stays null: it is counted, with no amount.
                clsISO iso = null;
                byte[] rec = null;
                new clsTran().convertTranRecord(Convert.ToBase64String(d, pos + 4, (int)len), ref rec, ref iso);
                recs.Add(iso);
                pos += 4 + (int)len;
            }
            c.Records.AddRange(recs);
            Log("transactions body " + Field(head, 0, 4) + ": " + count + " records, block total " + Num(Field(head, 8, 14)));
            return Done(code);
        }

        TransEMVMsg AmountsCheck(Conn c, string d)
        {
            List<clsISO> recs = c.Records ?? new List<clsISO>();
            long tNum = Num(Field(d, 0, 8)), tCredit = Num(Field(d, 8, 14)), tDebit = Num(Field(d, 22, 14));
            long hCredit = 0, hDebit = 0;
            foreach (clsISO r in recs)
            {
                long amount = r == null ? 0 : long.Parse(r.transAmount_04.value);
                if (r != null && r.tranType_03.value == "20")
                    hDebit += amount;
                else
                    hCredit += amount;
            }
            bool ok = tNum == recs.Count && tCredit == hCredit && tDebit == hDebit;
            long session = 0;
            long retailer = c.TranRetailer != 0 ? c.TranRetailer : c.Retailer;
            if (ok)
            {
                session = NextState(retailer, "session.txt");
                // The host keeps what the report shows: masked PAN, tran type, amount.
                File.WriteAllLines(StateFile(retailer, "session_" + session + ".txt", true), recs.Where(r => r != null)
                    .Select(r => r.pan_02.value + " " + r.tranType_03.value + " " + r.transAmount_04.value).ToArray());
            }
            c.Records = null;
            Log("amounts check: terminal " + tNum + "/" + tCredit + "/" + tDebit + ", host " + recs.Count + "/" + hCredit + "/" + hDebit
                + (ok ? ", session " + session : ", mismatch"));
            string data = (ok ? "0" : "1") + session.ToString("D8") + Math.Max(0, tNum).ToString("D8") + recs.Count.ToString("D8")
                + Math.Max(0, tCredit).ToString("D14") + hCredit.ToString("D14") + Math.Max(0, tDebit).ToString("D14") + hDebit.ToString("D14");
            return Make((int)MsgCode.TransactionCheckingMsg_1400, (int)AppMsgID.FileChanged_1404, 1, Encoding.ASCII.GetBytes(data));
        }
        #endregion

        #region 1500 report
        List<TransEMVMsg> Report(string d)
        {
            long session = Num(Field(d, 0, 8)), retailer = Num(Field(d, 16, 10));
            if (session <= 0)
                session = ReadState(retailer, "session.txt", 0);
            string file = StateFile(retailer, "session_" + session + ".txt");
            List<string> lines = new List<string> { "דו\"ח סיכום תנועות", "מסוף " + retailer };
            if (session <= 0 || !File.Exists(file))
                lines.Add("אין עסקאות");
            else
            {
                lines.Add("מספר סשן " + session);
                long count = 0, credit = 0, debit = 0;
                foreach (string[] r in File.ReadAllLines(file).Select(l => l.Split(' ')).Where(f => f.Length == 3))
                {
                    bool refund = r[1] == "20";
                    long amount = long.Parse(r[2]);
                    count++;
                    if (refund)
                        debit += amount;
                    else
                        credit += amount;
                    lines.Add(r[0] + " " + (refund ? "זיכוי" : "חיוב") + " " + Shekels(amount));
                }
                lines.Add("סה\"כ עסקאות " + count);
                lines.Add("סה\"כ חיוב " + Shekels(credit));
                lines.Add("סה\"כ זיכוי " + Shekels(debit));
            }
            Log("report: retailer " + retailer + " session " + session + " date " + Field(d, 8, 8));
            byte[] text = Heb.GetBytes(TransReport.ReverseHebrewLines(string.Join("\r\n", lines)));
            int code = (int)MsgCode.TransactionInquiryReq_1500;
            return new List<TransEMVMsg> { Make(code, (int)AppMsgID.TransactionInquiryRsp_1502, 1, text), Done(code) };
        }

        static string Shekels(long agorot)
        {
            return (agorot / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }
        #endregion

        #region 1600 blacklist
        /// <summary>blacklist.txt replayed: lines "gen +card" / "gen -card".</summary>
        class Blacklist
        {
            public List<KeyValuePair<int, string>> Lines = new List<KeyValuePair<int, string>>();
            public int Gen;
            public List<string> Current;

            public List<string> At(int gen)
            {
                List<string> list = new List<string>();
                foreach (KeyValuePair<int, string> l in Lines.Where(x => x.Key <= gen))
                {
                    string card = l.Value.Substring(1);
                    if (l.Value[0] == '-')
                        list.Remove(card);
                    else if (!list.Contains(card))
                        list.Add(card);
                }
                return list;
            }
        }

        Blacklist LoadBlacklist()
        {
            Blacklist bl = new Blacklist();
            string path = DataPath("blacklist.txt");
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    int gen;
                    if (p.Length != 2 || !int.TryParse(p[0], out gen) || p[1].Length < 2 || (p[1][0] != '+' && p[1][0] != '-')
                        || p[1].Length > 20 || !p[1].Substring(1).All(char.IsDigit))
                    {
                        if (line.Trim() != "" && !line.StartsWith("#"))
                            Log("blacklist.txt: line skipped: " + line);
                        continue;
                    }
                    bl.Lines.Add(new KeyValuePair<int, string>(gen, p[1]));
                }
            }
            bl.Lines = bl.Lines.OrderBy(x => x.Key).ToList();
            bl.Gen = bl.Lines.Count == 0 ? 0 : bl.Lines.Max(x => x.Key);
            bl.Current = bl.At(bl.Gen);
            return bl;
        }

        List<TransEMVMsg> Neg(Conn c, string d)
        {
            // Retailer 10 | Gen 8 | RestartCode 1 | StartBlockNo 8 | BlockSize 6
            long retailer = Num(Field(d, 0, 10)), gen = Num(Field(d, 10, 8)), restart = Num(Field(d, 18, 1));
            long start = Num(Field(d, 19, 8)), size = Num(Field(d, 27, 6));
            if (retailer < 0 || gen < 0 || restart < 0 || restart > 3 || start < 0)
                return new List<TransEMVMsg> { Refuse((int)MsgCode.Manpik_1600) };
            if (size <= 0)
                size = 100;
            Blacklist bl = LoadBlacklist();
            List<TransEMVMsg> r = new List<TransEMVMsg>();
            long baseGen = gen;
            if (restart == (int)NegRestartCode.Reset)
            {
                if (gen != bl.Gen && (gen == 0 || gen > bl.Gen))
                    AddBlocks(r, AppMsgID.ModelBin_1604, bl.Current, (int)size, 1, bl.Gen, true);
                else if (gen < bl.Gen)
                {
                    WriteState(retailer, "negbase.txt", gen);
                    List<string> old = bl.At((int)gen);
                    List<string> removed = old.Except(bl.Current).ToList(), added = bl.Current.Except(old).ToList();
                    AddBlocks(r, AppMsgID.RemoveBin_1602, removed, (int)size, 1, bl.Gen, false);
                    AddBlocks(r, AppMsgID.AddCardBin_1603, added, (int)size, 1, bl.Gen, removed.Count == 0);
                }
            }
            else if (restart == (int)NegRestartCode.BlackList)
                AddBlocks(r, AppMsgID.ModelBin_1604, bl.Current, (int)size, start, bl.Gen, true);
            else
            {
                baseGen = ReadState(retailer, "negbase.txt", gen);
                List<string> old = bl.At((int)baseGen);
                if (restart == (int)NegRestartCode.White)
                    AddBlocks(r, AppMsgID.RemoveBin_1602, old.Except(bl.Current).ToList(), (int)size, start, bl.Gen, false);
                AddBlocks(r, AppMsgID.AddCardBin_1603, bl.Current.Except(old).ToList(), (int)size,
                    restart == (int)NegRestartCode.White ? 1 : start, bl.Gen, false);
            }
            Log("blacklist: retailer " + retailer + " terminal gen " + gen + " restart " + restart + " from block " + start
                + ", host gen " + bl.Gen + " (" + bl.Current.Count + " cards), base " + baseGen + ", " + r.Count + " blocks of " + size);
            string dropFile = DataPath("dropneg.txt");
            if (File.Exists(dropFile))
            {
                long k = Num(File.ReadAllText(dropFile));
                File.Delete(dropFile);
                if (k >= 1 && k <= r.Count)
                    c.DropAfter = r[(int)k - 1];
                Log("dropneg: block " + k + (c.DropAfter != null ? "" : " (not reached)"));
            }
            r.Add(Done((int)MsgCode.Manpik_1600));
            return r;
        }

        /// <summary>Blocks of the list from block `start` (numbered from 1); an empty list gives one empty block when forced.</summary>
        static void AddBlocks(List<TransEMVMsg> r, AppMsgID app, List<string> cards, int size, long start, int gen, bool forceEmpty)
        {
            if (cards.Count == 0 && !forceEmpty)
                return;
            int n = Math.Max(1, (cards.Count + size - 1) / size);
            for (int b = (int)Math.Max(1, start); b <= n; b++)
            {
                List<string> part = cards.Skip((b - 1) * size).Take(size).ToList();
                List<byte> data = new List<byte>(Encoding.ASCII.GetBytes(gen.ToString("D6") + (b == n ? "1" : "0") + part.Count.ToString("D5")));
                foreach (string card in part)
                {
                    string nib = card.PadRight(20, 'F');
                    for (int i = 0; i < 20; i += 2)
                        data.Add(Convert.ToByte(nib.Substring(i, 2), 16));
                    data.Add(0);
                }
                r.Add(Make((int)MsgCode.Manpik_1600, (int)app, b, data.ToArray()));
            }
        }
        #endregion

        #region 1700 PIN-pad
        List<TransEMVMsg> PinPad(string d)
        {
            // Retailer 10 | PinPadParamsHash 64 | CAKeysHash 64 | BinHash 64
            string[] names = { "Config", "CAKey", "BinTable" };
            AppMsgID[] apps = { AppMsgID.PinPadParams_1702, AppMsgID.CAKeys_1703, AppMsgID.BinTable_1704 };
            List<TransEMVMsg> r = new List<TransEMVMsg>();
            for (int i = 0; i < 3; i++)
            {
                string path = DataPath("pinpad", names[i] + ".xml");
                if (!File.Exists(path))
                    continue;
                string hash = Sha256Hex(File.ReadAllBytes(path));
                bool same = string.Equals(hash, Field(d, 10 + 64 * i, 64).Trim(), StringComparison.OrdinalIgnoreCase);
                Log("pinpad " + names[i] + (same ? ": unchanged" : ": sent"));
                if (!same)
                    r.Add(Make((int)MsgCode.ParamsGen_1700, (int)apps[i], 1, Heb.GetBytes(hash + File.ReadAllText(path))));
            }
            r.Add(Done((int)MsgCode.ParamsGen_1700));
            return r;
        }
        #endregion

        #region 1800 download
        /// <summary>Names of the download/ files, without the .badfvv markers (a name fits the 40-char field).</summary>
        List<string> DownloadNames()
        {
            string dir = DataPath("download");
            if (!Directory.Exists(dir))
                return new List<string>();
            return Directory.GetFiles(dir).Select(Path.GetFileName).Where(n => !n.EndsWith(".badfvv") && n.Length <= 40).OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        TransEMVMsg DownloadList()
        {
            List<RecordsDataDownload_1802> recs = new List<RecordsDataDownload_1802>();
            foreach (string name in DownloadNames())
            {
                byte[] bytes = File.ReadAllBytes(DataPath("download", name));
                string sha = Sha256Hex(bytes);
                bool bad = File.Exists(DataPath("download", name + ".badfvv"));
                recs.Add(new RecordsDataDownload_1802
                {
                    File_Name = name, File_version = sha.Substring(0, 12), File_len = bytes.Length.ToString(),
                    manuf_id = "STUB", model = "M1", FVV = bad ? new string('0', 64) : sha, fvv_type = "SHA256"
                });
                Log("download list: " + name + " " + bytes.Length + " bytes, version " + sha.Substring(0, 12) + (bad ? ", wrong FVV" : ""));
            }
            return Make((int)MsgCode.DownloadReq_1800, (int)AppMsgID.DownloadComplete_1802, 1, XmlBytes(new DownloadInfo_1802 { records = recs.ToArray() }));
        }

        List<TransEMVMsg> DownloadFile(string d)
        {
            // Retailer 10 | FileName 40 | ManufId 10 | Model 10 | FileVersion 20 | FileLen 10 | FVV 64 | FvvType 10
            int code = (int)MsgCode.DownloadReq_1800, app = (int)AppMsgID.DownloadReceiveFile_1804;
            string name = Field(d, 10, 40).Trim(), version = Field(d, 70, 20).Trim();
            if (!DownloadNames().Contains(name))
            {
                Log("download: no file '" + name + "'");
                return new List<TransEMVMsg> { Refuse(code) };
            }
            byte[] bytes = File.ReadAllBytes(DataPath("download", name));
            string current = Sha256Hex(bytes).Substring(0, 12);
            List<TransEMVMsg> r = new List<TransEMVMsg>();
            bool same = string.Equals(version, current, StringComparison.OrdinalIgnoreCase);
            if (same)
                r.Add(Make(code, app, 1, Heb.GetBytes("03" + 1.ToString("D6") + "1" + name.PadRight(40))));
            else
            {
                int n = Math.Max(1, (bytes.Length + DownloadBlock - 1) / DownloadBlock);
                for (int b = 1; b <= n; b++)
                {
                    int from = (b - 1) * DownloadBlock, len = Math.Min(DownloadBlock, bytes.Length - from);
                    byte[] head = Heb.GetBytes("01" + b.ToString("D6") + (b == n ? "1" : "0") + name.PadRight(40));
                    byte[] data = new byte[head.Length + len];
                    Array.Copy(head, data, head.Length);
                    Array.Copy(bytes, from, data, head.Length, len);
                    r.Add(Make(code, app, b, data));
                }
            }
            Log("download: " + name + " terminal version '" + version + "', host " + current + (same ? ": no change" : ": " + r.Count + " blocks"));
            return r;
        }
        #endregion
    }
}
