/*
 * Keeps one day's 投票 records as CSV lines in an encrypted per-date cache file and rebuilds them.
 * ExpandLines decrypts the file and hands the lines to FromLines, which replays them in order, so
 * later lines for the same hex id change its status, tooltip, comment or tickets; ToLine writes
 * the matching line and AppendLines appends such lines. Before sending, RecalcVoteTime picks the
 * send time and Evaluate either runs a named script to get 買い目データ items or checks the fixed
 * tickets and splits the amount over them. A static IDs table, locked on itself, holds both
 * per-weekday id counters and per-race counts; ConfirmID checks the counts against MaxID and
 * ClearID trims the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Custom;

namespace boatrace
{
	public class 投票
	{
		/// <summary>
		/// An id is weekday key × 65536 plus a per-weekday counter, so id / 65536 gives back the
		/// key and id % 65536 the counter; e.g. 0x20003 is key 2, counter 3.
		/// </summary>
		private const int DayOfWeekDigits = 65536;
		/// <summary>
		/// Limit on 投票 per race key from KeyID; ConfirmID reports a candidate once the existing
		/// count plus the batch exceeds it.
		/// </summary>
		private const int MaxID = 24;

		public int id { get; }
		public Status status { get; internal set; }
		public string toolTip { get; private set; }
		public string comment { get; internal set; }
		public レース race { get; }
		public DateTime voteTime { get; internal set; }
		/// <summary>
		/// True when created with amount 0; such a 投票 keeps its ticket amounts as given and is
		/// timed to the next minute rather than to the deadline.
		/// </summary>
		public bool isSoon { get; }
		/// <summary>
		/// Held divided by 100: FromLines divides the stored value and ToLine multiplies it back,
		/// e.g. 1000 in a line becomes 10.
		/// </summary>
		public int amount { get; internal set; }
		public int refund { get; internal set; }
		public string funcname { get; }
		public string argument { get; internal set; }
		public double lowerLimit { get; }
		public double upperLimit { get; }
		public object synthetic { get; private set; }
		public List<舟券> tickets { get; }
		public IReadOnlyList<着順要素> 着順 { get; internal set; }

		/// <summary>
		/// Serialises AppendLines so concurrent appends to a cache file do not interleave.
		/// </summary>
		private static object exclusive = new object();
		public bool is変換済み { get; private set; }
		public 投票属性 属性 { get; }

		// 投票一覧
		internal static
		Dictionary<int, 投票> FromLines(string[] lines, DateTime dt)
		{
			レース情報 inst = レース情報.GetInstance();

			// Races known for dt, by venue then race number; a new line naming any other race is
			// logged and skipped.
			Dictionary<JyoCode, Dictionary<int, レース>> 候補 = inst.いつかのレース(dt);

			Dictionary<int, 投票> table = new Dictionary<int, 投票>();
			if (lines == null) return table;
			foreach (string line in lines)
			{
				try
				{
					if (string.IsNullOrEmpty(line))
					{
						continue;
					}

					舟券 ticket;
					投票 vote = null;
					// Fields 0 to 4 are id, status, test flag, venue and race; the variable part
					// starts at field 5 for both new and follow-up lines.
					int idx = 5;

					string[] fields = CSV.ReadFields(line);
					// ToLine writes ids in hex, so later lines find the same entry.
					int id = int.Parse(fields[0], System.Globalization.NumberStyles.HexNumber);

					// For a known id the status is taken from field 1 only when it is one of these
					// five; otherwise it stays, and the switch below applies the rest of the line.
					if (table.ContainsKey(id))
					{
						vote = table[id];

						if (fields[1] == Status.確定.ToString())
						{
							vote.status = Status.確定;
						}
						else if (fields[1] == Status.不成立.ToString())
						{
							vote.status = Status.不成立;
						}
						else if (fields[1] == Status.払戻確定.ToString())
						{
							vote.status = Status.払戻確定;
						}
						else if (fields[1] == Status.削除.ToString())
						{
							vote.status = Status.削除;
						}
						else if (fields[1] == Status.投票エラー.ToString())
						{
							vote.status = Status.投票エラー;
						}
					}
					else if (fields[1] == Status.処理待ち.ToString())
					{
						投票属性 属性 = new 投票属性(fields[2] == "テスト", true, false);
						JyoCode jyoCode = BoatDef.ToJyoCode(fields[3]);
						int raceNo = int.Parse(fields[4].Replace("R", ""));

						レース target = null;

						if (候補 != null && 候補.ContainsKey(jyoCode))
						{
							Dictionary<int, レース> qtable = 候補[jyoCode];
							if (qtable.ContainsKey(raceNo))
							{
								target = qtable[raceNo];
							}
						}

						if (target == null)
						{
							AppUtil.Put(AppUtil.caution, $"id:{id} {(int)jyoCode} {raceNo} 未検出");
							continue;
						}

						if (int.TryParse(fields[idx], out int amount))
						{
							double 下限値 = 0.0;
							double 上限値 = 0.0;
							bool soon = true;

							// A positive field 5 is a stored total followed by lower and upper
							// combined-odds limits; zero or less marks isSoon, and 0 is then
							// passed so the constructor sums the ticket amounts.
							if (0 < amount)
							{
								soon = false;
								amount /= 100;
								下限値 = double.Parse(fields[++idx]);
								上限値 = double.Parse(fields[++idx]);
								while (!string.IsNullOrEmpty(fields[++idx])) ;
							}
							else
							{
								while (!string.IsNullOrEmpty(fields[++idx])) ;
							}

							// The scans above stop at the first empty field, which ToLine writes
							// as a separator; the next field is the synthetic text and every later
							// field a ticket, with unparsable ones dropped. E.g. for a soon line:
							// field 5 "0", 6 empty, 7 synthetic, 8 onward tickets.
							var synthetic = fields[++idx];
							List<舟券> ticketlist = new List<舟券>();
							for (idx++; idx < fields.Length; idx++)
							{
								if ((ticket = 舟券.FromString(fields[idx])) != null)
								{
									ticketlist.Add(ticket);
								}
							}

							vote = new 投票(target, 属性, ticketlist, soon ? 0 : amount, synthetic, 下限値, 上限値, id);
						}
						else
						{
							vote = new 投票(target, 属性, fields[idx], id);
						}

						table.Add(id, vote);
						// Counts this 投票 under its race key so ConfirmID sees it; the id counter
						// itself was raised by ReflectID in the constructor.
						vote.IncreaseID();
						continue;
					}

					switch (vote.status)
					{
						case Status.処理待ち:
							// For a pending 投票, field 5 replaces argument.
							if (idx < fields.Length)
							{
								vote.argument = fields[idx];
							}
							else
							{
								AppUtil.Put(AppUtil.caution, $"{vote.race.締切予定時刻:MM/dd HH:mm} {vote.race.レースコード} {vote.status}");
							}
							break;

						case Status.確定:
						case Status.不成立:
						case Status.払戻確定:
						case Status.投票エラー:
							if (idx < fields.Length)
							{
								// Tab-prefixed fields hold tooltip (tabs stand for line breaks)
								// and then comment, as ToLine writes them; further tab fields are
								// skipped.
								if (fields[idx].StartsWith("\t"))
								{
									vote.toolTip = fields[idx++].Substring(1)
										.Replace("\t", Environment.NewLine);

									if (idx < fields.Length && fields[idx].StartsWith("\t"))
									{
										vote.comment = fields[idx++].Substring(1);
									}
								}
								while (idx < fields.Length && fields[idx].StartsWith("\t")) idx++;

								// Any remaining fields replace the ticket list, and amount and
								// refund are summed afresh over tickets whose status is null.
								if (idx < fields.Length)
								{
									vote.tickets.Clear();
									vote.amount = 0;
									vote.refund = 0;
									for (; idx < fields.Length; idx++)
									{
										if ((ticket = 舟券.FromString(fields[idx])) != null)
										{
											vote.tickets.Add(ticket);
											if (ticket.status == null)
											{
												vote.amount += ticket.amount;
												vote.refund += ticket.refund;
											}
										}
									}
								}
							}
							else
							{
								AppUtil.Put(AppUtil.caution, $"{vote.race.締切予定時刻:MM/dd HH:mm} {vote.race.レースコード} {vote.status}");
								// A 確定 or 払戻確定 line with nothing after the fixed fields is logged
								// and turned into 不成立; 不成立 and 投票エラー stay as they are.
								if (vote.status == Status.確定 || Status.払戻確定 == vote.status)
								{
									vote.status = Status.不成立;
								}
							}
							break;

						case Status.削除:
							// 削除 drops the entry and lowers its race count, undoing IncreaseID.
							投票 v1 = table[id];
							table.Remove(id);
							v1.DecreaseID();
							break;
					}
				}
				catch (Exception e)
				{
					// A failing line is logged and skipped; earlier and later lines still apply.
					AppUtil.Put(AppUtil.caution, $"Exception {e.Message} Trace {e.StackTrace}");
				}
			}

			return table;
		}

		// 投票済み一覧読込み
		internal static
		Dictionary<int, 投票> ExpandLines(DateTime target)
		{
			// The file is named from the date alone, so all 投票 of one day share it.
			Cache cache = new Cache(target.Date.ToString("yyyyMMdd"));
			if (File.Exists(cache.cachepath))
			{
				try
				{
					string text;
					using (StreamReader sr = new StreamReader(cache.cachepath))
					{
						text = sr.ReadToEnd();
					}

					using (CryptoReader sr = new CryptoReader(text))
					{
						List<string> list = new List<string>();
						while (true)
						{
							// A line that fails to decrypt is dropped and reading goes on.
							try
							{
								string s = sr.ReadLine();
								if (s == null) break;
								list.Add(s);
							}
							catch
							{
								// 何もしない
							}
						}

						return FromLines(list.ToArray(), target);
					}
				}
				catch (Exception e)
				{
					AppUtil.Put(AppUtil.caution, cache.origin + " " + e.Message + " Trace " + e.StackTrace);
				}
			}

			// No file, or an error while reading it, gives an empty table.
			return new Dictionary<int, 投票>();
		}

		// 投票済み一覧に追記
		internal static
		void AppendLines(List<string> list, DateTime Target)
		{
			lock (exclusive)
			{
				if (list != null && 0 < list.Count)
				{
					Cache cache = new Cache(Target.ToString("yyyyMMdd"));
					using (StreamWriter sw = new StreamWriter(cache.cachepath, true))
					{
						// Each line is encrypted as it is written; a null from Test on the written
						// text is only logged.
						CryptoWriter sr = new CryptoWriter(sw);
						foreach (var item in list)
						{
							string text = sr.WriteLine(item);
							if (sr.Test(text) == null)
							{
								AppUtil.Put(AppUtil.caution, "  Test illegal " + item);
							}
						}
					}
				}
			}
		}

		static Dictionary<int, int> IDs = new Dictionary<int, int>();

		// 投票をラインに出力
		internal string ToLine()
		{
			// Fields 0 to 4 mirror what FromLines reads first; the rest depend on status.
			List<string> list = new List<string>
			{
				this.id.ToString("x"),
				this.status.ToString(),
				this.属性.isテスト ? "テスト" : "実投票",
				this.race.開催場.ToString(),
				this.race.レース名.ToString()
			};

			switch (this.status)
			{
				case Status.処理待ち:
					// Order matters: argument wins, then a ticket 投票, then a script 投票 writes only
					// its funcname, which FromLines reads back as a non-integer field 5.
					if (this.argument != null)
						list.Add(this.argument.ToString());
					else if (string.IsNullOrEmpty(this.funcname))
					{
						if (!this.isSoon)
						{
							// Multiplying by 100 restores the value FromLines divided; limits keep
							// two decimals.
							list.Add((this.amount * 100).ToString());
							list.Add(this.lowerLimit.ToString("f2"));
							list.Add(this.upperLimit.ToString("f2"));
						}
						else
							list.Add("0");
						// This null entry stands where FromLines scans for an empty field before
						// the synthetic text.
						list.Add(null);
						list.Add((string)this.synthetic);
						foreach (舟券 ticket in this.tickets)
						{
							list.Add(ticket.ToString());
						}
					}
					else
					{
						list.Add(this.funcname);
					}
					break;

				case Status.確定:
					// Line breaks become tabs and a leading tab marks the field, matching the
					// tooltip and comment parse in FromLines.
					list.Add("\t" + this.toolTip.Replace(Environment.NewLine, "\t"));
					list.Add("\t" + this.comment);
					foreach (舟券 ticket2 in this.tickets)
					{
						list.Add(ticket2.ToString());
					}
					break;

				// Only tickets are written, so FromLines keeps tooltip and comment and rebuilds
				// amount and refund from the tickets.
				case Status.払戻確定:
					foreach (舟券 ticket3 in this.tickets)
					{
						list.Add(ticket3.ToString());
					}
					break;

				case Status.不成立:
				case Status.投票エラー:
					list.Add("\t" + this.toolTip.Replace(Environment.NewLine, "\t"));
					list.Add("\t" + this.comment);
					break;

				case Status.削除:
					break;
			}
			return CSV.WriteFields(list);
		}

		// ★投票時刻を再計算
		internal DateTime RecalcVoteTime()
		{
			// A cancelled race ends the 投票 at once, with the send time set to the deadline.
			if (this.race.中止)
			{
				this.status = 投票.Status.不成立;
				this.comment = "レース中止";
				return (this.voteTime = this.race.締切予定時刻);
			}

			レース情報 レース情報 = レース情報.GetInstance();
			DateTime now = DateTime.Now;
			// d is local time shifted by clockDelay milliseconds; every comparison below uses it.
			DateTime d = now.AddMilliseconds(レース情報.clockDelay);
			Config config = Config.GetInstance();
			if (this.isSoon)
			{
				// Before the race day, a soon 投票 goes at the first race's deadline minus
				// oddsAcquisitionRange minutes. Otherwise it goes at the next whole minute less a
				// = accTiming % 60 seconds, one minute further when d.Second + a ≥ 60, which keeps
				// the time after d: at 10:15:40 with a = 30, 10:16:00 − 30 s would already be
				// past, so 10:17:00 − 30 s = 10:16:30 is used.
				this.voteTime = (d < this.race.締切予定時刻.Date ? レース情報.初レース締切時刻(this.race.締切予定時刻).AddMinutes(-config.oddsAcquisitionRange) : new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0).AddMinutes(60 <= d.Second + config.accTiming % 60 ? 2 : 1)).AddSeconds(-(config.accTiming % 60));
			}
			else
			{
				// Other 投票 go accTiming seconds before the deadline.
				this.voteTime = this.race.締切予定時刻.AddSeconds(-config.accTiming);
			}
			// The time is still returned when the deadline has passed, but the status is then 不成立.
			if (this.race.締切予定時刻 <= d)
			{
				this.status = 投票.Status.不成立;
				this.comment = "締切超過";
			}
			return this.voteTime;
		}

		protected int CreateID()
		{
			// Key 1 to 7 from the deadline's weekday, Sunday being 1.
			int idx = (int)race.締切予定時刻.DayOfWeek + 1;

			lock (IDs)
			{
				if (IDs.ContainsKey(idx))
				{
					// Each weekday allows counters below 10000; e.g. a Monday race gets 0x20000
					// first, then 0x20001, and so on.
					if (10000 <= IDs[idx])
					{
						throw new Exception(String.Format("{0} {1} ID Overflow", race.開催場, race.レース名));
					}

					return (idx * DayOfWeekDigits) + IDs[idx]++;
				}
				else
				{
					IDs.Add(idx, 1);
					return idx * DayOfWeekDigits;
				}
			}
		}
		protected void ReflectID(int id)
		{
			// A loaded id lifts its weekday counter past itself, e.g. 0x20005 sets key 2 to at
			// least 6, so CreateID does not hand out a loaded id again.
			int key = id / DayOfWeekDigits;
			int idx = id % DayOfWeekDigits + 1;

			lock (IDs)
			{
				if (IDs.ContainsKey(key))
				{
					if (IDs[key] < idx)
					{
						IDs[key] = idx;
					}
				}
				else
				{
					IDs.Add(key, idx);
				}
			}
		}
		protected int KeyID()
		{
			// Race key (venue × 12 + race number) × 8 + weekday + 1 keeps the same 1 to 7 weekday
			// key in its low three bits; ClearID relies on that.
			return ((((int)this.race.開催場) * 12 + this.race.レース番号) * 8) + (int)race.締切予定時刻.DayOfWeek + 1;
		}
		internal void IncreaseID()
		{
			lock (IDs)
			{
				int k = KeyID();
				if (IDs.ContainsKey(k))
				{
					IDs[k]++;
				}
				else
				{
					IDs[k] = 1;
				}
			}
		}
		internal void DecreaseID()
		{
			lock (IDs)
			{
				int k = KeyID();
				if (IDs.ContainsKey(k))
				{
					IDs[k]--;
				}
			}
		}
		internal static
		string ConfirmID(List<投票> candidate)
		{
			// _ids counts candidates per race key so several in one batch add up: with 23 already
			// counted, the first of two new ones gives 24 and passes, the second gives 25 and is
			// reported; IDs is only read here.
			Dictionary<int, int> _ids = new Dictionary<int, int>();
			List<string> msg = new List<string>();
			lock (IDs)
			{
				foreach (var item in candidate)
				{
					int k = item.KeyID();
					if (_ids.ContainsKey(k))
					{
						_ids[k]++;
					}
					else
					{
						_ids[k] = 1;
					}

					if (MaxID < (IDs.ContainsKey(k) ? IDs[k] : 0) + _ids[k])
					{
						msg.Add($"{item.race.開催場} {item.race.レース名} 投票件数が規定を超えています");
					}
				}
			}

			// null means every candidate fits; otherwise one line per offending candidate.
			return 0 < msg.Count ? String.Join(Environment.NewLine, msg) : null;
		}
		internal static
		void ClearID()
		{
			int[] keep;
			DayOfWeek now = DateTime.Now.DayOfWeek;
			// Keeps today's and tomorrow's weekday keys, Saturday (7) wrapping to Sunday (1); key
			// & 7 yields the weekday for both day keys and race keys.
			if (now == DayOfWeek.Saturday)
			{
				keep = new int[] { 7, 1 };
			}
			else
			{
				keep = new int[] { (int)now + 1, (int)now + 2 };
			}

			lock (IDs)
			{
				foreach (int key in IDs.Keys.ToArray())
				{
					if (!keep.Contains(key & 7))
					{
						IDs.Remove(key);
					}
				}
			}
		}
		internal void Translate()
		{
			// Script 投票 have no fixed tickets to translate.
			if (!string.IsNullOrEmpty(this.funcname))
			{
				return;
			}
			if (this.race.印s == null)
			{
				bool ok = true;
				foreach (舟券 ticket in this.tickets)
				{
					// &= still calls Translate on every ticket after one fails; any failure leaves
					// is変換済み false so Evaluate translates again.
					ok &= ticket.Translate();
				}
				if (!ok)
				{
					return;
				}
			}
			else
			{
				// With 印s present the results are ignored and the flag is set regardless.
				foreach (舟券 ticket2 in this.tickets)
				{
					ticket2.Translate(this.race);
				}
			}
			this.is変換済み = true;
		}
		internal bool Evaluate()
		{
			if (!string.IsNullOrEmpty(this.funcname))
			{
				DateTime now = DateTime.Now;
				string logname = string.Format(" {0} {1}R {2} {3}", new object[]
				{
					this.race.開催場,
					this.race.レース番号,
					this.属性.isテスト ? "テスト投票" : "実投票",
					this.funcname
				});

				ScriptSystem ss = new ScriptSystem();
				買い目 買い目;
				string reason;

				// reason is filled by the script run; ss gathers log lines and a comment that end
				// up in toolTip and comment.
				買い目 = Script.試行(race, funcname, argument, ss, out reason);

				// The elapsed milliseconds are logged and added as the last line of toolTip.
				double sec = (DateTime.Now - now).TotalMilliseconds;
				String msec = sec.ToString() + " msec";
				AppUtil.Put(AppUtil.information, msec + " " + logname);
				ss.list.Add(msec);
				string text = string.Join(Environment.NewLine, ss.list);

				if (買い目 == null || 買い目.データ.Count == 0)
				{
					// A non-empty reason means the script stopped. Otherwise the script
					// simply chose nothing.
					if (String.IsNullOrEmpty(reason)) // スクリプト処理結果エラー以外
					{
						this.toolTip = text;
						this.comment = (string.IsNullOrEmpty(ss.comment)) ? "買目対象外" : ss.comment;
					}
					else
					{
						this.toolTip = reason;
						this.comment = "実行中断";
					}
					return false;
				}

				// ★買目の反映
				this.amount = 0;
				// Script tickets are appended to the existing list, each priced against the race,
				// and amount becomes the sum of their 金額.
				foreach (買い目データ d in 買い目.データ)
				{
					this.amount += d.金額;
					this.tickets.Add(new 舟券(d.kachishiki, d.買い目, d.金額, 0, null, null));
					this.tickets.Last().Evaluate(this.race);
				}

				this.toolTip = text;
				this.comment = ss.comment;
			}
			else
			{
				bool ok;
				List<double> list;
				double dtotal;
				int[] v;
				データ dt;

				// Same translation as Translate, but failures end the 投票: without 印s as 組合計算失敗,
				// with 印s by marking tickets 組合不可 and failing only when 属性.is組合不可舟券 is set.
				if (!is変換済み)
				{
					if (this.race.印s == null)
					{
						ok = true;
						foreach (舟券 ticket in this.tickets)
						{
							ok &= ticket.Translate();
						}
						if (!ok)
						{
							this.comment = "組合計算失敗";
							this.status = 投票.Status.不成立;
							return false;
						}

						this.is変換済み = true;
					}
					else
					{
						ok = true;
						foreach (舟券 ticket2 in this.tickets)
						{
							if (!ticket2.Translate(race))
							{
								ticket2.SetFailure("組合不可");
								ok = false;
							}
						}

						this.is変換済み = true;

						if (!ok && 属性.is組合不可舟券)
						{
							this.comment = "組合不可舟券あり";
							this.status = 投票.Status.不成立;
							return false;
						}
					}
				}

				list = new List<double>();
				ok = true;
				// Only available tickets are priced; one without data is marked 不売 and left out of
				// the odds list.
				foreach (舟券 ticket3 in this.tickets)
				{
					if (ticket3.isAvailable)
					{
						dt = ticket3.Evaluate(race);
						if (dt == null)
						{
							ticket3.SetFailure("不売");
							ok = false;
						}
						else
						{
							list.Add(dt.オッズ);
						}
					}
				}

				// This and the later early returns set only comment; status stays 処理待ち.
				if (!ok && this.属性.is購入不可舟券)
				{
					this.comment = "購入不可舟券あり";
					return false;
				}

				if (list.Count == 0)
				{
					this.comment = "購入可能舟券なし";
					return false;
				}
				// Soon 投票 keep the amounts they were given, with no splitting or limit check.
				if (this.isSoon)
				{
					return true;
				}

				// DistributeAmount splits the total over the odds and gives the combined odds in
				// dtotal; null means it could not.
				v = BetUtil.DistributeAmount(out dtotal, list.ToArray(), this.amount);

				if (v == null)
				{
					this.comment = "合成オッズ失敗";
					return false;
				}

				if (dtotal < this.lowerLimit)
				{
					this.comment = "合成オッズ下限";
					// Values of 1000 and above get one decimal, smaller ones two.
					synthetic = $"{dtotal.ToString(1000.0 <= dtotal ? "F1" : "F2")} < 下限値:{lowerLimit.ToString(1000.0 <= lowerLimit ? "F1" : "F2")}";
					return false;
				}

				if (this.upperLimit < dtotal)
				{
					this.comment = "合成オッズ上限";
					synthetic = $"上限値:{upperLimit.ToString(1000.0 <= upperLimit ? "F1" : "F2")} < {dtotal.ToString(1000.0 <= dtotal ? "F1" : "F2")}";
					return false;
				}

				this.synthetic = $"合成オッズ:{dtotal.ToString(1000.0 <= dtotal ? "F1" : "F2")}";

				int count = 0;
				this.amount = 0;
				// v is consumed in ticket order, one entry per ticket with datum set, so that set
				// has to match the tickets priced above; the others get 0 and amount becomes the
				// sum actually assigned.
				foreach (舟券 ticket in this.tickets)
				{
					if (ticket.datum != null)
					{
						this.amount += (ticket.amount = v[count++]);
					}
					else
					{
						ticket.amount = 0;
					}
				}
			}
			return true;
		}
		public 投票(
			レース race,
			投票属性 属性,
			List<舟券> tickets,
			int amount,
			object synthetic,
			double lowerLimit,
			double upperLimit,
			int id = -1)
		{
			this.race = race;
			// A null list becomes empty; the summing below checks the argument, so it runs only
			// for a given list.
			this.tickets = (tickets == null) ? new List<舟券>() : tickets;
			this.is変換済み = false;
			this.属性 = 属性;
			this.synthetic = synthetic;
			this.lowerLimit = lowerLimit;
			this.upperLimit = upperLimit;
			this.funcname = null;
			this.toolTip = this.comment = "";
			this.argument = null;
			// Amount 0 marks isSoon, and amount then becomes the sum of the ticket amounts.
			this.isSoon = 0 == (this.amount = amount);
			if (this.isSoon && tickets != null)
			{
				foreach (舟券 ticket in tickets)
				{
					this.amount += ticket.amount;
				}
			}
			// race must be set before CreateID, which keys on its deadline weekday; a given id
			// raises the counter through ReflectID instead.
			if (id == -1)
			{
				this.id = CreateID();
			}
			else
			{
				ReflectID(this.id = id);
			}

			this.status = Status.処理待ち;
			this.refund = 0;
			this.着順 = null;
		}

		// スクリプト
		public 投票(
			レース race,
			投票属性 属性,
			string funcname,
			int id = -1)
		{
			this.race = race;
			// Script 投票 start with no tickets and amount 0; Evaluate fills both from the script
			// result, while limits and synthetic keep their defaults.
			this.tickets = new List<舟券>();
			this.is変換済み = false;
			this.属性 = 属性;
			this.isSoon = false;
			this.amount = 0;
			this.funcname = funcname;
			this.toolTip = this.comment = "";
			this.argument = null;
			if (id == -1)
			{
				this.id = CreateID();
			}
			else
			{
				ReflectID(this.id = id);
			}

			this.status = Status.処理待ち;
			this.refund = 0;
			this.着順 = null;
		}

		/// <summary>
		/// FromLines and ToLine use these names as text, so renaming a member changes the file
		/// format.
		/// </summary>
		public enum Status
		{
			処理待ち,
			確定,
			不成立,
			払戻確定,
			投票エラー,
			削除,
			引数
		}
	}

	public class 買い目データ
	{
		// 一行分の買い目

		// 一行分の買い目が含まれる買い目データ
		private 買い目 親;

		// 当該データの無効化
		private bool 無効;

		// 親に存在し、有効である
		public bool 有効
		{
			get
			{
				// Valid only once 初期化 has attached a parent and until スキップ.
				return this.親 != null && !this.無効;
			}
		}

		// 会場番号
		public JyoCode jyoCode { get; private set; }

		// 会場名称
		public String 開催場
		{
			get
			{
				return this.jyoCode.ToString();
			}
		}

		// レース番号
		public int raceNo { get; private set; }

		// レース名称
		public string レース
		{
			get
			{
				return this.raceNo.ToString() + "R";
			}
		}

		// 勝式番号
		public Kachishiki kachishiki { get; private set; }

		// 勝式名称
		public String 勝式
		{
			get
			{
				return this.kachishiki.ToString();
			}
		}

		// 購入組名称
		public string 買い目 { get; private set; }

		// 購入金額
		public int 金額 { get; private set; }

		// 正しかった場合利益金額
		public int 利益金額 { get; private set; }

		// 自身のオッズ
		public double oddsValue { get; private set; }

		// 範囲オッズ
		public string[] minmaxOddsValue { get; private set; }

		private void 初期化(
			買い目 親,
			レースビュー 選択レース,
			Kachishiki 勝式,
			string 買い目,
			int 金額
		)
		{
			// 親 is set only at the end, so an instance whose lookup throws is never attached.
			this.親 = null;
			this.無効 = false;
			jyoCode = 選択レース.開催場;
			raceNo = 選択レース.レース番号;
			kachishiki = 勝式;
			this.買い目 = 買い目;

			var a = (レース)選択レース;
			this.minmaxOddsValue = new string[2];

			bool found = false;
			// Odds come from the race's table for the bet type; an unknown type or combination
			// throws below.
			switch (this.kachishiki)
			{
				case Kachishiki.三連単:
					if (a.三連単買い目s != null && a.三連単買い目s.ContainsKey(this.買い目))
					{
						this.oddsValue = a.三連単買い目s[this.買い目].オッズ;
						found = true;
					}
					break;
				case Kachishiki.三連複:
					if ((a.三連複買い目s != null && a.三連複買い目s.ContainsKey(this.買い目)))
					{
						this.oddsValue = a.三連複買い目s[this.買い目].オッズ;
						found = true;
					}
					break;
				case Kachishiki.二連単:
					if ((a.二連単買い目s != null && a.二連単買い目s.ContainsKey(this.買い目)))
					{
						this.oddsValue = a.二連単買い目s[this.買い目].オッズ;
						found = true;
					}
					break;
				case Kachishiki.二連複:
					if ((a.二連複買い目s != null && a.二連複買い目s.ContainsKey(this.買い目)))
					{
						this.oddsValue = a.二連複買い目s[this.買い目].オッズ;
						found = true;
					}
					break;
				case Kachishiki.単勝:
					if (((a.単勝買い目s != null && a.単勝買い目s.ContainsKey(this.買い目))))
					{
						this.oddsValue = a.単勝買い目s[this.買い目].オッズ;
						found = true;
					}
					break;
			}

			if (!found)
			{
				throw new Exception($"{jyoCode} {レース} {勝式} {買い目} は購入できません");
			}

			// Division by 100 truncates, e.g. 250 becomes 2; the constructors reject results below
			// 1.
			this.金額 = 金額 / 100;
			this.利益金額 = 0;
			this.親 = 親;
		}

		// 買目データ
		public 買い目データ(
			買い目 親,
			レースビュー 選択レース,
			Kachishiki /* 勝式 */ 勝式,
			string /* 買い目 */ 買い目,
			int /* 金額 */ 金額)
		{
			初期化(親, 選択レース, 勝式, 買い目, 金額);

			if (this.金額 < 1)
			{
				throw new Exception($"{jyoCode} {レース} {勝式} {買い目} <{金額}> は購入できません");
			}
		}

		// スクリプト試験用
		public 買い目データ(
			買い目 親,
			レースビュー 選択レース,
			int /* 金額 */ 金額,
			string /* 買い目 */ 買い目,
			string /* 勝式 */ 勝式 = null)
		{
			Kachishiki kachishiki;
			if (勝式 == null)
			{
				// With no 勝式 the type is derived from the combination text.
				kachishiki = BoatDef.買い目2勝式(買い目);
			}
			else
			{
				kachishiki = BoatDef.ToKachishiki(勝式);
			}

			if (kachishiki == Kachishiki.不明)
			{
				throw new Exception($"{jyoCode} {レース} {勝式} {買い目} は購入できません");
			}

			初期化(親, 選択レース, kachishiki, 買い目, 金額);

			if (this.金額 < 1)
			{
				throw new Exception($"{jyoCode} {レース} {勝式} {買い目} <{金額}> は購入できません");
			}
		}

		// スクリプト試験用
		public 買い目データ(買い目 親, レースビュー 選択レース,
			string 金額, string /* 買い目 */ 買い目, string /* 勝式 */ 勝式 = null)
		{
			Kachishiki kachishiki;
			if (勝式 == null)
			{
				kachishiki = BoatDef.買い目2勝式(買い目);
			}
			else
			{
				kachishiki = BoatDef.ToKachishiki(勝式);
			}

			if (kachishiki == Kachishiki.不明)
			{
				throw new Exception($"{jyoCode} {レース} {勝式} {買い目} は購入できません");
			}
			// Amount starts at 0 and is set from the text below.
			初期化(親, 選択レース, kachishiki, 買い目, 0);

			if (金額.Trim().IndexOf("利益") == 0)
			{
				金額 = 金額.Replace("利益", "").Trim();
				int v1;
				if (!int.TryParse(金額, out v1))
				{
					throw new Exception($"{jyoCode} {レース} {勝式} {買い目} <{金額}> は購入できません");
				}
				this.利益金額 = v1;
				// Ceiling of target profit over profit per unit (100 × odds − 100): odds 3.5 and
				// profit 1000 give (1000 + 350 − 101) / 250 = 4.99, cut to 4; profit 1001 gives 5.
				this.金額 = (int)((this.利益金額 + (100.0 * this.oddsValue) - 101.0) / ((100.0 * this.oddsValue) - 100.0));
				if (this.金額 < 1)
				{
					throw new Exception($"{jyoCode} {レース} {勝式} {買い目} <{金額}> は購入できません");
				}
			}
			else
			{
				金額 = 金額.Trim();
				int v2;
				// Plain amounts must be whole numbers of at least 100; e.g. "350" becomes 3.
				if (!int.TryParse(金額, out v2) || v2 < 100)
				{
					throw new Exception($"{jyoCode} {レース} {勝式} {買い目} <{金額}> は購入できません");
				}
				this.金額 = v2 / 100;
			}
		}

		//=========================================================================================
		// スキップ	:	無効化する
		public void スキップ()
		{
			this.無効 = true;
		}

		// 削除　：　完全削除
		public void 削除()
		{
			// Marks the item invalid first, then removes it from the parent's list.
			スキップ();
			this.親.データ.Remove(this);
		}

		//=========================================================================================
		// 文字列変換
		public override string ToString()
		{
			// Amount is written divided by 100.
			return 勝式 + "," + 買い目 + "," + this.金額.ToString();
		}
	}

	/// <summary>
	/// Abstract base with three members to override; the protected constructor limits creation to
	/// subclasses.
	/// </summary>
	abstract public class ImitationScript
	{
		// スクリプト名一覧を取得
		abstract public List<string> GetNames();

		//引数スクリプトを実施
		abstract public string ExecScript(string スクリプト名, レースビュー 選択レース, 買い目 買い目リスト, ScriptSystem ss, string 引数);

		abstract public string RaceCondition(string スクリプト名, レースビュー 選択レース);

		protected ImitationScript()
		{
		}
	}
}
