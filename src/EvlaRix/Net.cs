/*
 * Carries a two-player card match between two machines, either over a direct TCP connection on a
 * fixed port or through a relay service reached by a room code, with one JSON object per message.
 * TCP sessions accept or connect on background threads, and a reader thread turns each
 * newline-delimited line into a dictionary in Inbox. Relay sessions queue outgoing lines and
 * depend on NetPump calling PumpRelay every frame, which accepts the peer, moves received messages
 * into the same Inbox and flushes sends. The volatile flags Connected, Closed and Error are
 * written from those threads and polled by callers. NetSendAgent sends each local decision with a
 * hash of the game state, and ResumeAgent replays a stored choice list before handing control to
 * its inner agent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melranex;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using Unity.Networking.Transport.Utilities;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;

namespace EvlaRix
{
    /// <summary>二人で遊ぶための通信（やり方 12-4）。
    /// 同じ Wi-Fi の TCP か，中継サービスの部屋番号でつなぎ，1行に1つの JSON をやり取りする。</summary>
    public class NetSession
    {
        /// <summary>
        /// Used both by the host listener and by Join's connect, so both machines must use the same
        /// value.
        /// </summary>
        public const int Port = 7777;
        /// <summary>
        /// Holds the most recently created session: each factory sets it, and Close clears it only
        /// if it still points to the session being closed.
        /// </summary>
        public static NetSession Current;
        /// <summary>TCP の部屋（従来の方式）。</summary>
        TcpListener listener;
        TcpClient client;
        StreamWriter writer;
        /// <summary>
        /// Serializes WriteLine on the TCP writer so that two threads sending at once cannot
        /// interleave their lines.
        /// </summary>
        readonly object sendLock = new object();
        /// <summary>
        /// Filled by the TCP reader thread or by PumpRelay and drained elsewhere. Only messages
        /// that parse to a JSON object are queued; anything else is dropped.
        /// </summary>
        public readonly ConcurrentQueue<Dictionary<string, object>> Inbox
            = new ConcurrentQueue<Dictionary<string, object>>();

        /// <summary>
        /// These flags are volatile because background threads write them while the main thread
        /// polls them.
        /// </summary>
        public volatile bool Connected;
        public volatile bool Closed;
        public volatile string Error;
        public bool IsHost;

        // --- Relay の部屋（やり方 12-7）。部屋番号で入れる ---
        bool relay;                 // true のとき，Send はこちらに回す
        /// <summary>
        /// Set by Close so that PumpRelay, not Close, disposes the driver on its next call.
        /// </summary>
        bool relayClosing;          // 閉じたとき，送り残しを送り終えてから消す
        public volatile string RoomCode;   // ホストの部屋番号
        public volatile string Step;        // つなぐまでの進み状況（画面に出す）
        /// <summary>
        /// These stay default until StartHostRelay or StartJoinRelay succeeds, which is why
        /// PumpRelay checks IsCreated first.
        /// </summary>
        NetworkDriver driver;
        NetworkPipeline pipe;
        NetworkConnection conn;
        /// <summary>
        /// Concurrent because Send may run on any thread, and only PumpRelay drains it.
        /// </summary>
        readonly ConcurrentQueue<string> relayOut
            = new ConcurrentQueue<string>();               // 送る行（JSON）
        /// <summary>
        /// Touched only inside PumpRelay. It holds encoded lines the driver refused, so they are
        /// retried in their original order on the next frame.
        /// </summary>
        readonly Queue<byte[]> relayPending = new Queue<byte[]>();  // 送り損ねの残り

        /// <summary>部屋を作り，相手が入るのを待つ（やり方 12-4-1）。</summary>
        public static NetSession Host()
        {
            var s = new NetSession { IsHost = true };
            // If the port cannot be bound, the returned session is already Closed with Error set,
            // and Current is left unchanged.
            try
            {
                s.listener = new TcpListener(IPAddress.Any, Port);   // 同じ Wi-Fi の機械から来るのを受ける
                s.listener.Start();
            }
            catch (Exception e) { s.Error = "部屋を作れませんでした（" + e.Message + "）"; s.Closed = true; return s; }
            // 待つのは DoOnce を止めないよう裏で行う（やり方 12-4-7）
            new Thread(() =>
            {
                try
                {
                    // Blocks until one peer arrives, and the listener stops right after, so only
                    // one peer is accepted. If Close stops the listener first, Accept throws, and
                    // the catch keeps the existing Error because Closed is already true.
                    var c = s.listener.AcceptTcpClient();
                    s.listener.Stop();
                    s.listener = null;
                    s.Attach(c);
                }
                catch (Exception e) { if (!s.Closed) s.Error = "接続を待てませんでした（" + e.Message + "）"; s.Closed = true; }
            }) { IsBackground = true }.Start();
            return Current = s;
        }

        /// <summary>入る側の部屋（やり方 12-4-2）。ホストの入力欄に書いてあるアドレスへ行く。</summary>
        public static NetSession Join(string host)
        {
            var s = new NetSession { IsHost = false };
            new Thread(() =>
            {
                try
                {
                    var c = new TcpClient();
                    var r = c.BeginConnect(host.Trim(), Port, null, null);
                    // Waits at most 8000 ms. On timeout it closes the client and throws so the
                    // catch records the error.
                    if (!r.AsyncWaitHandle.WaitOne(8000)) { c.Close(); throw new Exception("時間切れ"); }
                    c.EndConnect(r);
                    s.Attach(c);
                }
                catch (Exception e) { s.Error = "接続できませんでした（" + e.Message + "）"; s.Closed = true; }
            }) { IsBackground = true }.Start();
            return Current = s;
        }

        /// <summary>
        /// The writer is assigned before Connected becomes true, so a Send that sees the session as
        /// connected also finds a writer.
        /// </summary>
        void Attach(TcpClient c)
        {
            client = c;
            client.NoDelay = true;            // 一手ずつの返事を速く（やり方 12-4-2）
            var stream = client.GetStream();
            // UTF8Encoding(false) writes no byte-order mark, and "\n" matches the peer's ReadLine.
            // AutoFlush pushes each message out as soon as it is written.
            writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            Connected = true;
            var reader = new StreamReader(stream, new UTF8Encoding(false));
            new Thread(() =>
            {
                try
                {
                    string line;
                    // The loop ends when Close sets Closed or when the peer closes the stream
                    // (ReadLine returns null). Either way the session ends up closed and not
                    // connected.
                    while (!Closed && (line = reader.ReadLine()) != null)
                    {
                        if (line.Length == 0) continue;
                        if (Json.Parse(line) is Dictionary<string, object> d) Inbox.Enqueue(d);
                    }
                }
                catch (Exception e) { if (!Closed) Error = "接続が切れました（" + e.Message + "）"; }
                Closed = true;
                Connected = false;
            }) { IsBackground = true }.Start();
        }

        /// <summary>版の約束（やり方 12-4-3／19-3）。版を上げたらここを上げる。</summary>
        public const string Version = "1";

        /// <summary>
        /// Relay sessions only queue the serialized line. TCP sessions write it straight to the
        /// socket under sendLock.
        /// </summary>
        public void Send(Dictionary<string, object> d)
        {
            // Relay で部屋ができる前に送ったもの（やり方 12-7-10）。捨てずに部屋ができてから送る
            if (relay)
            {
                if (Closed) return;
                // 長い状態の文字列は中継では送らない
                if (d.TryGetValue("ss", out var ss) && ss is string str && str.Length > 600)
                {
                    d = new Dictionary<string, object>(d);
                    d.Remove("ss");
                }
                // The line is queued even before the peer connects, and PumpRelay sends it once
                // Connected is true.
                relayOut.Enqueue(Json.Write(d));
                return;
            }
            if (Closed || writer == null) return;
            // A failed write marks the session closed, so later sends return at once.
            try { lock (sendLock) writer.WriteLine(Json.Write(d)); }
            catch (Exception e) { Error = "送れませんでした（" + e.Message + "）"; Closed = true; }
        }

        public void Close(bool sayBye = true)
        {
            // The bye has to be sent before Closed is set, because Send ignores everything once
            // the session is closed.
            if (sayBye && Connected && !Closed) Send(new Dictionary<string, object> { { "t", "bye" } });
            if (relay)
            {
                // 送った bye は相手に渡してから部屋を消す（やり方 12-7-10）。即座に消すと相手が「切れた」と見えてしまう
                if (sayBye && Connected && !Closed) PumpRelay();
                relayClosing = true;   // 送り残しがあるので，実体はポンプが片づける
            }
            Closed = true;
            Connected = false;
            try { listener?.Stop(); } catch { }
            try { client?.Close(); } catch { }
            if (Current == this) Current = null;
        }

        // ---------------- 部屋番号で入る（やり方 12-7） ----------------

        // プロジェクトごとの認証プロファイル（やり方 12-7-5）。同じ DLL を複数のゲームで
        // 使うと，プロファイルが違わなければ ID が共有される。繋がらない問題はだいたいここ
        public static string AuthProfile;

        /// <summary>中継サービスにサインインする。匿名で足りるので，アカウントは作らない。</summary>
        static async Task SignIn()
        {
            // Initialization runs once. Later sessions skip it and reuse the signed-in state.
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                var opt = new InitializationOptions();
                if (!string.IsNullOrEmpty(AuthProfile)) opt.SetProfile(AuthProfile);
                await UnityServices.InitializeAsync(opt);
            }
            if (!AuthenticationService.Instance.IsSignedIn)
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
        }

        /// <summary>よく出る失敗に，人の言葉を添える（やり方 12-7-9）。
        /// 技術の言葉のまま見せると「回線が悪い」で終わって，直し方が伝わらない。</summary>
        static string Friendly(Exception e)
        {
            // Searches the full ToString, including any inner exceptions, and checks groups in
            // order with the first match winning. A text containing both "404" and "network"
            // therefore gets the room-not-found message.
            string m = e.Message ?? "";
            string all = e.ToString();
            if (all.Contains("ProjectNotLinked") || all.Contains("project id") ||
                all.Contains("projectId") || all.Contains("cloudProjectId") || all.Contains("UnityProjectNotLinked"))
                return "対人戦の中継サービスの設定がまだです（ゲームを作った人が Unity Cloud の設定をする必要があります）";
            if (all.Contains("JoinCodeNotFound") || all.Contains("join code not found") ||
                all.Contains("Not Found") || all.Contains("404"))
                return "その部屋番号の部屋が見つかりません（番号の打ち間違いか、部屋がもう閉じています）";
            if (all.Contains("RequestFailed") || all.Contains("Cannot resolve") || all.Contains("No such host") ||
                all.Contains("network") || all.Contains("Network"))
                return "インターネットにつながりませんでした（" + m + "）";
            return m.Length > 0 ? m : e.GetType().Name;
        }

        /// <summary>中継の設定（やり方 12-7-3）。出しっ放しをしないので太らせない。</summary>
        NetworkSettings RelaySettings(ref RelayServerData data)
        {
            var ns = new NetworkSettings();
            // Fragmentation lets a message larger than one packet be split, up to the 16384-byte
            // payload capacity.
            ns.WithRelayParameters(ref data, 3000)
              .WithFragmentationStageParameters(payloadCapacity: 16384)
              .WithReliableStageParameters(windowSize: 64);
            return ns;
        }

        void CreatePipe()
        {
            // Reliable-sequenced delivery after fragmentation keeps messages in order, as the TCP
            // line stream does, and every send uses this one pipeline.
            pipe = driver.CreatePipeline(typeof(FragmentationPipelineStage),
                                         typeof(ReliableSequencedPipelineStage));
        }

        /// <summary>部屋を作る側（やり方 12-7-4）。返した時点ではつないでいない。</summary>
        public static NetSession HostRelay()
        {
            // Current and the pump are registered before the asynchronous start. Until the driver
            // exists, PumpRelay just reports the session alive while it is not closed.
            var s = new NetSession { IsHost = true, relay = true };
            s.Step = "中継サービスにつないでいます…";
            Current = s;
            NetPump.Watch(s);
            s.StartHostRelay();
            return s;
        }

        async Task<bool> TrySignIn()
        {
            try { await SignIn(); return true; }
            catch (Exception e)
            {
                // HTML が返るような失敗は，プロジェクトに Relay を使う設定がまだのとき（やり方 12-7-9）。
                // 人に読める言葉にして，画面と記録の両方に残す（やり方 22-2-3）
                string all = e.ToString();
                // The 404 check runs first, then 403, and Friendly handles everything else.
                string msg = all.Contains("404") || all.Contains("RESOURCE_NOT_FOUND")
                    ? "Unity Cloud のプロジェクトが見つかりません（プロジェクトIDか、Player Authentication の設定を確かめてください）"
                    : all.Contains("403") || all.Contains("Forbidden")
                    ? "Unity Cloud のプロジェクトで、この機能がまだ使えるようになっていません"
                    : Friendly(e);
                if (!Closed) { Error = "中継サービスにサインインできませんでした：" + msg; Closed = true; }
                Debug.LogWarning("Relay sign-in failed: " + all);
                return false;
            }
        }

        /// <summary>
        /// async void, so every failure must be caught here. Closed is rechecked after each await
        /// because the user may have closed the session in the meantime.
        /// </summary>
        async void StartHostRelay()
        {
            try
            {
                if (!await TrySignIn() || Closed) return;
                Step = "部屋を作っています…";
                // Allows one connecting player.
                Allocation a = await RelayService.Instance.CreateAllocationAsync(1);
                if (Closed) return;
                // 内側が DTLS で暗号化する（やり方 12-7-6）
                var data = new RelayServerData(a, "dtls");
                driver = NetworkDriver.Create(RelaySettings(ref data));
                CreatePipe();
                // Bind and Listen report failure with a nonzero result, which is turned into an
                // exception for the catch below.
                if (driver.Bind(NetworkEndPoint.AnyIpv4) != 0) throw new Exception("中継サーバーにつなげませんでした");
                if (driver.Listen() != 0) throw new Exception("相手を待てませんでした");
                // RoomCode is published only after Listen succeeds, so the code is shown only once
                // the host can accept a peer.
                string code = await RelayService.Instance.GetJoinCodeAsync(a.AllocationId);
                RoomCode = code;
                Step = "相手が入るのを待っています…";
            }
            catch (Exception e)
            {
                if (!Closed) { Error = Friendly(e); Closed = true; }   // 原因を残す（やり方 22-2-3）
                Debug.LogWarning("Relay host failed: " + e);
            }
        }

        /// <summary>部屋に入る側（やり方 12-7-2）。Code は画面に打ち込まれた番号。</summary>
        public static NetSession JoinRelay(string code)
        {
            var s = new NetSession { IsHost = false, relay = true };
            s.RoomCode = NormalizeCode(code);
            s.Step = "中継サービスにつないでいます…";
            Current = s;
            NetPump.Watch(s);
            s.StartJoinRelay();
            return s;
        }

        /// <summary>打ち込まれた部屋番号を整える（やり方 12-7-2）。
        /// 読み上げたときの違いを吸う：全角→半角，小文字→大文字，間・ハイフン・改行は捨てる。
        /// 番号は英大文字と数字だけなので，半端な入力でも正しい番号に戻せる。
        /// こうしておけば，相手が半角を全角で入れても，つなげる人が小文字で入れても受け取れる。</summary>
        public static string NormalizeCode(string code)
        {
            // FormKC turns full-width characters into ASCII, and anything that is not a letter or
            // digit is dropped. For example, "ab-1２ c" becomes "AB12C", and null becomes "".
            var sb = new System.Text.StringBuilder();
            foreach (var ch in (code ?? "").Normalize(NormalizationForm.FormKC))
            {
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToUpperInvariant(ch));
            }
            return sb.ToString();
        }

        async void StartJoinRelay()
        {
            try
            {
                if (!await TrySignIn() || Closed) return;
                Step = $"部屋 {RoomCode} を探しています…";
                JoinAllocation a = await RelayService.Instance.JoinAllocationAsync(RoomCode);
                if (Closed) return;
                var data = new RelayServerData(a, "dtls");
                driver = NetworkDriver.Create(RelaySettings(ref data));
                CreatePipe();
                if (driver.Bind(NetworkEndPoint.AnyIpv4) != 0) throw new Exception("中継サーバーにつなげませんでした");
                // Connect returns a connection right away. Connected is set later, when PumpRelay
                // sees the Connect event.
                conn = driver.Connect();
                Step = "相手につないでいます…";
            }
            catch (Exception e)
            {
                if (!Closed) { Error = Friendly(e); Closed = true; }
                Debug.LogWarning("Relay join failed: " + e);
            }
        }

        /// <summary>中継の部屋を回す。NetPump が毎回呼ぶ。終わったら false を返す。</summary>
        public bool PumpRelay()
        {
            // Before the driver exists, the session stays in the pump while open and is dropped
            // once it is closed.
            if (!driver.IsCreated) return !Closed;
            if (relayClosing && !Connected) { DisposeRelay(); return false; }   // 送り終えたので消す

            // The driver update must run before accepting and popping events, or new events would
            // not appear this frame.
            driver.ScheduleUpdate().Complete();

            // The host accepts only while it has no connection, so it takes a single peer.
            if (IsHost && !conn.IsCreated)
            {
                var c = driver.Accept();
                if (c != default)
                {
                    conn = c;
                    Connected = true;
                }
            }

            if (conn.IsCreated)
            {
                NetworkEvent.Type cmd;
                // conn.IsCreated is rechecked on every pass because a Disconnect event resets
                // conn.
                while (conn.IsCreated && (cmd = driver.PopEventForConnection(conn, out var r)) != NetworkEvent.Type.Empty)
                {
                    switch (cmd)
                    {
                        case NetworkEvent.Type.Connect:
                            Connected = true;
                            break;
                        case NetworkEvent.Type.Data:
                            // The Temp buffer is copied into a managed array and disposed within
                            // the same call.
                            var bytes = new Unity.Collections.NativeArray<byte>(r.Length, Unity.Collections.Allocator.Temp);
                            r.ReadBytes(bytes);
                            string json = Encoding.UTF8.GetString(bytes.ToArray());
                            bytes.Dispose();
                            if (Json.Parse(json) is Dictionary<string, object> d) Inbox.Enqueue(d);
                            break;
                        case NetworkEvent.Type.Disconnect:
                            // Which message is shown depends on whether the peer was ever
                            // connected.
                            if (!Closed) Error = Connected ? "相手との接続が切れました" : "相手につながりませんでした（部屋がもう閉じているかもしれません）";
                            Closed = true;
                            Connected = false;
                            conn = default;
                            break;
                    }
                }
            }

            // 送る行を流す。戻ると，届かなかった行はそのまま残る（やり方 12-7-7）
            if (Connected && conn.IsCreated)
            {
                // All queued strings are encoded into relayPending so that a line that failed
                // earlier still goes out first.
                while (relayOut.TryDequeue(out var s))
                    relayPending.Enqueue(Encoding.UTF8.GetBytes(s));
                while (relayPending.Count > 0)
                {
                    var bytes = relayPending.Peek();
                    // Peek leaves the line at the head if BeginSend or EndSend fails. It is
                    // dequeued only after a successful send, which preserves order.
                    if (driver.BeginSend(pipe, conn, out var writer, bytes.Length) != 0) break;
                    var nat = new Unity.Collections.NativeArray<byte>(bytes, Unity.Collections.Allocator.Temp);
                    writer.WriteBytes(nat);
                    nat.Dispose();
                    if (driver.EndSend(writer) < 0) break;
                    relayPending.Dequeue();
                }
                driver.ScheduleFlushSend().Complete();
            }

            // Once closed, the driver is disposed and false tells NetPump to drop the session.
            if (Closed && (relayClosing || !Connected)) { DisposeRelay(); return false; }
            return true;
        }

        void DisposeRelay()
        {
            if (!driver.IsCreated) return;
            try
            {
                if (conn.IsCreated)
                {
                    // One more update after Disconnect lets the disconnect reach the peer before
                    // the driver is disposed. Errors here are ignored.
                    driver.Disconnect(conn);
                    driver.ScheduleUpdate().Complete(); // 切れたと相手に伝える（やり方 12-7-10）
                }
            }
            catch { }
            conn = default;
            driver.Dispose();
        }

        // ---------------- 入力欄に出す相手のアドレスの候補 ----------------

        /// <summary>この機械の IPv4 のアドレス（ホストに出す。やり方 12-4-5）。</summary>
        public static List<string> LocalAddresses()
        {
            var list = new List<string>();
            try
            {
                // Keeps only non-loopback IPv4 addresses. Any lookup failure leaves the list
                // empty.
                foreach (var a in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                        list.Add(a.ToString());
            }
            catch { }
            return list.Distinct().ToList();
        }

        // ---------------- 通信でやり取りする中身（やり方 12-4-6） ----------------

        /// <summary>カードの数値・文言・キーワードを1本の文字列に固める（やり方 12-4-3）。
        /// 効果の本体（手順）は数えない。</summary>
        public static string CardsHash()
        {
            // Sorting by Id makes the result independent of dictionary order, and a missing Civ2
            // is written as 9. Identical card data on two machines yields the same string.
            var sb = new StringBuilder();
            foreach (var c in CardDB.All.Values.OrderBy(x => x.Id))
            {
                sb.Append(c.Id).Append(c.Cost).Append(c.Power).Append((int)c.Civ)
                  .Append(c.Civ2.HasValue ? (int)c.Civ2.Value : 9).Append((int)c.Type)
                  .Append(string.Join("|", c.Text))
                  .Append(string.Join("|", c.Keywords)).Append(';');
            }
            int h = 17;
            // Starts at 17 and multiplies by 31 for each character. unchecked lets the value wrap,
            // and x8 prints it as eight hex digits, negative values included.
            foreach (char ch in sb.ToString()) h = unchecked(h * 31 + ch);
            return h.ToString("x8");
        }

        /// <summary>
        /// Starts at 23 and multiplies by 37, wrapping on overflow. For example, "ab" gives
        /// 23*37+97 = 948, then 948*37+98 = 35174.
        /// </summary>
        public static int Hash(string s) { unchecked { int h = 23; foreach (char ch in s) h = h * 37 + ch; return h; } }
    }

    /// <summary>中継の部屋を毎フレーム回す（やり方 12-7）。シーンをまたいでも残る。</summary>
    public class NetPump : MonoBehaviour
    {
        static NetPump inst;
        readonly List<NetSession> sessions = new List<NetSession>();

        /// <summary>
        /// The pump object is created once and survives scene loads, and a session already being
        /// watched is not added again.
        /// </summary>
        public static void Watch(NetSession s)
        {
            if (inst == null)
            {
                var go = new GameObject("NetPump");
                DontDestroyOnLoad(go);
                inst = go.AddComponent<NetPump>();
            }
            if (!inst.sessions.Contains(s)) inst.sessions.Add(s);
        }

        void Update()
        {
            // Iterating backwards lets RemoveAt drop a finished session without skipping the next
            // one.
            for (int i = sessions.Count - 1; i >= 0; i--)
            {
                bool alive;
                try { alive = sessions[i].PumpRelay(); }
                catch (Exception e)
                {
                    // A throwing pump marks the session closed and removes it without calling
                    // DisposeRelay.
                    sessions[i].Error = "通信でエラーが起きました（" + e.Message + "）";
                    sessions[i].Closed = true;
                    alive = false;
                }
                if (!alive) sessions.RemoveAt(i);
            }
        }

        // 終わるときは bye を送ってから部屋を消す
        void OnApplicationQuit()
        {
            foreach (var s in sessions)
            {
                // Close queues the bye and pumps it out. The second PumpRelay then sees
                // relayClosing with Connected false and disposes the driver.
                try { s.Close(true); s.PumpRelay(); } catch { }
            }
            sessions.Clear();
        }
    }

    /// <summary>勝負を始める前の共有。相手と別の番号を渡さない（やり方 12-4-1）。</summary>
    public class NetMatch
    {
        public NetSession Session;
        public int MySeat;
        public int Seed;
        public List<Choice> Resume;        // 戻って続ける履歴
        /// <summary>
        /// Keyed by int, each entry holds one message dictionary.
        /// </summary>
        public Dictionary<int, Dictionary<string, object>> Pending;   // まだ処理していない印
        public int Repairs;                // 戻した回数
        public const int MaxRepairs = 3;
        /// <summary>
        /// These arrays hold two entries, one per seat.
        /// </summary>
        public DeckList[] Decks = new DeckList[2];
        public string[] Avatars = new string[2];
        public string[] Names = new string[2];
        public bool[] ChooseMana = new bool[2];
        /// <summary>
        /// -1 means no failure position has been recorded.
        /// </summary>
        public int FailIdx = -1;           // 勝負が切れた位置
    }

    /// <summary>戻して直した勝負を履歴のとおりに進める（やり方 12-6）。履歴が尽きたら内側に任せる。</summary>
    public class ResumeAgent : IAgent
    {
        readonly IAgent inner;
        readonly List<Choice> hist;
        readonly Action onDone;
        public ResumeAgent(IAgent inner, List<Choice> hist, Action onDone)
        { this.inner = inner; this.hist = hist; this.onDone = onDone; }
        public Response Decide(Game g, Request r)
        {
            // The history length is the index of the decision now being made. For a 5-choice list,
            // calls at lengths 0 through 4 are replayed.
            int idx = g.History.Count;
            if (idx < hist.Count) return Game.FromChoice(hist[idx], r);   // 印のとおりに進める
            // Runs on every call once the list is exhausted, not just the first time.
            onDone?.Invoke();
            return inner.Decide(g, r);
        }
    }

    /// <summary>自分の手を相手に送るエージェント。印もここで送る（やり方 12-4-5）。</summary>
    public class NetSendAgent : IAgent
    {
        readonly IAgent inner;
        readonly NetSession s;
        public NetRecvAgent Recv;
        public NetSendAgent(IAgent inner, NetSession s) { this.inner = inner; this.s = s; }
        public Response Decide(Game g, Request r)
        {
            // Recv is checked against the game before this decision is made.
            Recv?.CheckFix(g);
            int idx = g.History.Count;
            // The signature and its hash are taken before the inner agent decides, so they
            // describe the state the decision was made in.
            string sig = g.Signature();
            int hc = NetSession.Hash(sig);
            // A null response from the inner agent becomes an empty Response, so a message is
            // always sent and something is always returned.
            var resp = inner.Decide(g, r) ?? new Response();
            var ch = Game.ToChoice(r.Player, r, resp);
            // A null Picks is sent as an empty list, so "pk" is always a list. "ss" carries the
            // full signature, which Send drops over the relay when it exceeds 600 characters.
            s.Send(new Dictionary<string, object> {
                {"t","c"}, {"i",idx}, {"p",ch.P}, {"k",(int)ch.Kind}, {"n",ch.N}, {"a",ch.Act},
                {"pk", ch.Picks == null ? (List<object>)new List<object>() : ch.Picks.Cast<object>().ToList()},
                {"y", ch.Yes}, {"x", ch.Cancel}, {"nt", ch.NoTarget},
                {"sig", hc}, {"ss", sig},
                {"rk", r.Tag ?? ""}   // 無言で割り当たるのを防ぐための種類の印（やり方 19-6）
            });
            return resp;
        }
    }
}
