using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Custom;

namespace boatrace
{
    /// <summary>
    /// What a Client holds while it serves orders: the resource an order is wrapped in, released
    /// on Dispose.
    /// </summary>
    public class OrderResource : IDisposable
    {
        public object wrapper { get; set; }

        public virtual void Dispose()
        {
            (wrapper as IDisposable)?.Dispose();
            wrapper = null;
        }
    }

    /// <summary>
    /// The betting site as the kernel uses it: the workers (Clients, each a copy of this program
    /// driving a browser) and the operations the kernel orders, each carried out by a logged-in
    /// worker. delta is the site's clock ahead of the local one, in milliseconds.
    /// </summary>
    public class TELEBOAT
    {
        static readonly TELEBOAT teleboat = new TELEBOAT();
        public static TELEBOAT GetInstance() { return teleboat; }

        /// <summary>The logged-in Clients; orders go to them in turn.</summary>
        public class Manager
        {
            readonly List<Client> clients = new List<Client>();
            int next;

            public void Enqueue(Client client) { lock (clients) if (!clients.Contains(client)) clients.Add(client); }
            public void Dequeue(Client client) { lock (clients) clients.Remove(client); }
            public int Count { get { lock (clients) return clients.Count; } }

            public Client Next()
            {
                lock (clients)
                {
                    if (clients.Count == 0) return null;
                    return clients[next++ % clients.Count];
                }
            }
        }

        public readonly object loginSync = new object();
        public readonly Manager manager = new Manager();
        public bool isTerminated { get; private set; } = true;

        readonly List<Client> clients = new List<Client>();
        int lastID;
        /// <summary>Client waits up to 160 s for a login.</summary>
        const int loginWait = 170000;

        /// <summary>
        /// Starts a worker for the account unless one runs, and waits until one has logged in.
        /// </summary>
        public bool Initialize(AuthInfo authInfo)
        {
            lock (clients)
            {
                isTerminated = false;
                if (clients.Count == 0)
                {
                    // The worker is this program's executable. Mono on Unix closes inherited pipe
                    // handles in a started process, so there the worker runs in this process.
                    bool monoUnix = Type.GetType("Mono.Runtime") != null && Environment.OSVersion.Platform == PlatformID.Unix;
                    var client = new Client(++lastID, monoUnix ? null : Assembly.GetEntryAssembly()?.Location);
                    clients.Add(client);
                    client.Initialize(this, authInfo);
                }
            }
            for (int waited = 0; manager.Count == 0 && waited < loginWait && !isTerminated; waited += 500)
            {
                if (clients.All(c => c.isAccountDisabled)) break;
                Thread.Sleep(500);
            }
            return 0 < manager.Count;
        }

        /// <summary>Ends every worker.</summary>
        public void Terminate()
        {
            List<Client> ending;
            lock (clients)
            {
                isTerminated = true;
                ending = clients.ToList();
                clients.Clear();
            }
            foreach (var client in ending)
            {
                client.isTerminated = true;
                manager.Dequeue(client);
                client.SendTerminate();
            }
        }

        Client Worker()
        {
            var client = manager.Next();
            if (client == null) AppUtil.Put(AppUtil.caution, "no logged-in worker");
            return client;
        }

        /// <summary>
        /// Deposits amount; "入金完了" on success, else the site's message.
        /// </summary>
        public string 入金(int delta, int amount)
        {
            var client = Worker();
            if (client == null) return "未ログイン";
            var reply = client.SendDeposit(amount);
            if (reply == null) return "入金失敗";
            var fields = reply.Split(',');
            if (3 <= fields.Length && int.TryParse(fields[1], out int limit) && int.TryParse(fields[2], out int count))
            {
                レース情報.GetInstance().ReflectLimitAmount(limit, count);
            }
            return fields[0];
        }

        /// <summary>
        /// Reads the odds and states of the races from the site into each race. Returns, for each
        /// race, whether the site answered for it; null when no worker answered.
        /// </summary>
        public bool[] レース情報収集(int delta, Dictionary<JyoCode, レース> jyoRace, List<レース> races)
        {
            var client = Worker();
            var now = DateTime.Now.AddMilliseconds(delta);
            var open = races.Where(r => jyoRace.ContainsKey(r.開催場) && now < r.締切予定時刻).ToArray();
            if (client == null || open.Length == 0) return null;
            var answered = new bool[races.Count];
            var reply = client.SendRaceInfos(jyoRace, open, json =>
            {
                var info = new RaceInfo((Dictionary<string, object>)new JSON().Parse(json));
                int index = races.FindIndex(r => r.開催場 == info.jyoCode && r.レース番号 == info.raceNo);
                if (index < 0) return;
                answered[index] = true;
                races[index].ReflectRaceInfo(info);
            });
            if (reply == null) return null;
            if (reply.Length != 0) AppUtil.Put(AppUtil.caution, reply);
            return answered;
        }

        /// <summary>
        /// Votes the tickets whose races are still open by the site's clock. "" when there was
        /// nothing to vote; "\ " or "$ " before the site's message on an error; else the site's
        /// list of the votes, CSV with the header 場,レース,勝式,組番,購入金額,投票結果, lines
        /// separated by tabs.
        /// </summary>
        public string 投票(int delta, 買い目 ticket)
        {
            var now = DateTime.Now.AddMilliseconds(delta);
            var open = new 買い目(ticket.選択レース);
            foreach (var d in ticket.データ)
            {
                var race = レース情報.GetInstance().GetRaceInfo(now, d.jyoCode, d.raceNo);
                if (race == null || now < race.締切予定時刻) open.データ.Add(d);
            }
            if (open.データ.Count == 0) return "";
            var client = Worker();
            if (client == null) return "\\ 未ログイン";
            if (client.SendGetReadyToVote(open.ToString()) == null)
            {
                client.SendDiscardVoting();
                return "$ 投票準備失敗";
            }
            var done = client.SendCarryOutToVote();
            if (done == null)
            {
                client.SendDiscardVoting();
                return "$ 投票失敗";
            }
            return done;
        }

        /// <summary>
        /// The site's venue information, applied to the day's races; null on failure.
        /// </summary>
        public string 開催場情報(int delta)
        {
            var reply = Worker()?.SendJyoInfo();
            if (reply != null) レース情報.GetInstance().ReflectJyoInfo(reply);
            return reply;
        }

        /// <summary>
        /// Moves the worker's browser to the venue of the next race, unless it is the race it is on.
        /// </summary>
        public void 移動(int delta, JyoCode jyoCode, bool same)
        {
            if (same) return;
            var client = Worker();
            if (client != null && client.SendGotoHome(jyoCode.ToString()) == null) AppUtil.Put(AppUtil.caution, $"移動 {jyoCode} 失敗");
        }
    }
}
