/*
 * Holds one racer's entry in a race and fills it from four sources. The static 共通情報 walks the race
 * card HTML and creates or reuses racers by position. 直前情報 reads the pre-race exhibition block.
 * The two Download methods fetch and parse the racer-search course and season pages. ToObject and
 * FromObject turn the collected state into nested dictionaries and lists for a JSON cache and back
 * again. The nested worker thread uses the null state of コース別進入率 and 集計期間 to decide what to fetch,
 * cache or reload, then clears this racer's bit in race.goalコース別成績.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

using Custom;
using OpenQA.Selenium;
using OpenQA.Selenium.Support.Extensions;
using WebDriverManager;

namespace boatrace
{
	public class レーサー:レーサービュー
	{
		/// <summary>
		/// Set to null by DownloadThreadコース別成績.Terminate when the worker for this racer finishes.
		/// </summary>
		public WorkerThread threadコース別成績 = null;

		/// <summary>
		/// Used only to put the race code into the Download log messages.
		/// </summary>
		レース race { get; }
		//入力値(事前)
		public int 早見 { get; internal set; } = 0;
		public int 枠番 { get; }						// 1～
		public int 登録番号 { get; }					// 4桁
		public string 氏名 { get; internal set; }
		public string 級別 { get; internal set; }		// A1,A2,B1,B2
		public bool 欠場 { get; internal set; } = false;
		public bool 女性 { get; internal set; } = false;
		public string 支部 { get; internal set; }
		public string 出身地 { get; internal set; }
		public int 年齢 { get; internal set; }
		public double 体重 { get; internal set; }		// kg
		public int フライング数 { get; internal set; }
		public int 出遅れ数 { get; internal set; }
		public double 平均スタートタイミング { get; internal set; }

		public double 全国勝率 { get; internal set; }
		public double 全国二連対率 { get; internal set; }               // パーセント
		public double 全国三連対率 { get; internal set; }
		public double 当地勝率 { get; internal set; }
		public double 当地二連対率 { get; internal set; }            // パーセント
		public double 当地三連対率 { get; internal set; }
		public int モーター番号 { get; internal set; }
		public double モーター二連対率 { get; internal set; }          // パーセント
		public double モーター三連対率 { get; internal set; }
		public int ボート番号 { get; internal set; }
		public double ボート二連対率 { get; internal set; }            // パーセント
		public double ボート三連対率 { get; internal set; }
		/// <summary>
		/// Entries may be null where a race-card cell held no parsable race; the nulls keep
		/// positions aligned with the course, ST and result rows.
		/// </summary>
		public IReadOnlyList<簡易結果> 今節結果 { get; internal set; }

		public string 展示タイム { get; internal set; }
		public string チルト { get; internal set; }
		public string プロペラ { get; internal set; }
		public double 調整重量 { get; internal set; }

		/// <summary>
		/// A non-null array marks that 直前情報 data exists; ToObject writes the exhibition keys only
		/// in that case.
		/// </summary>
		public string[] 部品交換 { get; internal set; }

		public 前走成績要素 前走成績 { get; internal set; } = null;

		// レーサー検索(html)
		public DateTime 生年月日 { get; internal set; }
		public int 身長 { get; internal set; }
		public string 血液型 { get; internal set; }
		public int 登録期 { get; internal set; }
		public IReadOnlyList<double> コース別進入率 { get; internal set; }
		public IReadOnlyList<IReadOnlyList<double>> コース別3連対率 { get; internal set; }
		public IReadOnlyList<double> コース別平均スタートタイミング { get; internal set; }
		public IReadOnlyList<double> コース別スタート順 { get; internal set; }
		public string 集計期間 { get; internal set; }
		public IReadOnlyDictionary<string, string> 期別成績 { get; internal set; }

		/// <summary>
		/// 級別 and 氏名 may be passed as null; the instance 共通情報 fills them only while they are still
		/// null.
		/// </summary>
		public レーサー(レース race, int 枠番, int 登録番号, string 級別, string 氏名, bool 女性=false)
		{
			this.race = race;
			this.枠番 = 枠番;
			this.登録番号 = 登録番号;
			this.級別 = 級別;
			this.氏名 = 氏名;
			this.女性 = 女性;
		}

		/// <summary>
		/// Copies the racer-search data from the same registration number in the race keyed by 早見,
		/// but only when this racer lacks it and the other has both コース別進入率 and 集計期間. Returns false
		/// only when it copied. Returns true otherwise, including when this racer already had the
		/// data. The collections are shared by reference between the two instances.
		/// </summary>
		internal bool ReflectTheOtherNo(Dictionary<int, レース> dic)
		{
			if(コース別進入率 == null || 集計期間 == null)
			{
				if(dic.ContainsKey(早見))
				{
					レース r = dic[早見];
					if(r.選手s != null)
					{
						foreach(var racer in r.選手s)
						{
							if(racer != null && racer.登録番号 == 登録番号)
							{
								if(racer.コース別進入率 != null && racer.集計期間 != null)
								{
									生年月日 = racer.生年月日;
									身長 = racer.身長;
									血液型 = racer.血液型;
									登録期 = racer.登録期;
									集計期間 = racer.集計期間;
									期別成績 = racer.期別成績;
									コース別進入率 = racer.コース別進入率;
									コース別3連対率 = racer.コース別3連対率;
									コース別平均スタートタイミング = racer.コース別平均スタートタイミング;
									コース別スタート順 = racer.コース別スタート順;
									return false;
								}
								// The matching racer was found but has no data yet, so the search
								// stops.
								break;
							}
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Builds the racer-search part of the cache object and returns the same dictionary it was
		/// given, so ToObject can merge it. Profile keys are written when either コース別進入率 or 集計期間 is
		/// set. Lists whose length is not 6 (or 3 inside コース別3連対率) are logged but still written as
		/// they are.
		/// </summary>
		object レーサー検索ToObject(Dictionary<string, object> dic = null)
		{
			if(dic == null)
				dic = new Dictionary<string, object>();
			if(コース別進入率 != null || 集計期間 != null)
			{
				dic.Add("birth", 生年月日.ToString());
				dic.Add("height", 身長);
				dic.Add("blood", 血液型);
				dic.Add("period", 登録期);
			}

			if(コース別進入率 != null || コース別3連対率 != null || コース別平均スタートタイミング != null || コース別スタート順 != null)
			{
				// Slot 0 is a null placeholder, so the four statistics sit at indices 1 to 4.
				// レーサー検索FromObject reads exactly data[1] to data[4] and needs Count > 4.
				var l1 = new List<Object> { null };
				dic.Add("resultsByCourse", l1);

				if(コース別進入率 == null)
				{
					AppUtil.Put(AppUtil.caution, $"コース別進入率 {登録番号} : null");
					l1.Add(null);
				}
				else
				{
					if(コース別進入率.Count != 6)
					{
						AppUtil.Put(AppUtil.caution, $"コース別進入率 {登録番号} : {コース別進入率.Count}");
					}

					var l2 = new List<Object>();
					l1.Add(l2);
					foreach(var d in コース別進入率)
					{
						l2.Add(d);
					}
				}

				if(コース別3連対率 == null)
				{
					AppUtil.Put(AppUtil.caution, $"コース別3連対率 {登録番号} : null");
					// A missing list is written as null so the later lists keep their index
					// positions.
					l1.Add(null);
				}
				else
				{
					if(コース別3連対率.Count != 6)
					{
						AppUtil.Put(AppUtil.caution, $"コース別3連対率 {登録番号} : {コース別3連対率.Count}");
					}

					var l2 = new List<Object>();
					l1.Add(l2);
					for(int i = 0; i < コース別3連対率.Count; i++)
					{
						if(コース別3連対率[i] == null)
						{
							AppUtil.Put(AppUtil.caution, $"コース別3連対率 {登録番号} [{i}] : null");
							// Null inner lists stay as nulls so the course order inside the list
							// is kept.
							l2.Add(null);
						}
						else
						{
							if(コース別3連対率[i].Count != 3)
							{
								AppUtil.Put(AppUtil.caution, $"コース別3連対率 {登録番号} [{i}] : {コース別3連対率[i].Count}");
							}

							var l3 = new List<Object>();
							l2.Add(l3);
							for(int j = 0; j < コース別3連対率[i].Count; j++)
							{
								l3.Add(コース別3連対率[i][j]);
							}
						}
					}
				}

				if(コース別平均スタートタイミング == null)
				{
					AppUtil.Put(AppUtil.caution, $"コース別平均スタートタイミング {登録番号} : null");
					l1.Add(null);
				}
				else
				{
					if(コース別平均スタートタイミング.Count != 6)
					{
						AppUtil.Put(AppUtil.caution, $"コース別平均スタートタイミング {登録番号} : {コース別平均スタートタイミング.Count}");
					}

					var l2 = new List<Object>();
					l1.Add(l2);
					foreach(var d in コース別平均スタートタイミング)
					{
						l2.Add(d);
					}
				}

				if(コース別スタート順 == null)
				{
					AppUtil.Put(AppUtil.caution, $"コース別スタート順 {登録番号} : null");
					l1.Add(null);
				}
				else
				{
					if(コース別スタート順.Count != 6)
					{
						AppUtil.Put(AppUtil.caution, $"コース別スタート順 {登録番号} : {コース別スタート順.Count}");
					}

					var l2 = new List<Object>();
					l1.Add(l2);
					foreach(var d in コース別スタート順)
					{
						l2.Add(d);
					}
				}
			}

			// Term grades are written only together with 集計期間, which is how レーサー検索FromObject reads
			// them back.
			if(集計期間 != null)
			{
				dic.Add("aggregationPeriod", 集計期間);

				if(期別成績 != null)
				{
					Dictionary<string, object> dic2 = new Dictionary<string, object>();
					foreach(var kv in 期別成績)
					{
						dic2.Add(kv.Key, kv.Value);
					}
					dic.Add("gradesByTerm", dic2);
				}
			}
			
			return dic;
		}

		/// <summary>
		/// The base keys are always written. The race-card group is written only when 今節結果 is set,
		/// and the exhibition group only when 部品交換 is set. FromObject detects these groups by the
		/// "recentResult" and "replacement" keys.
		/// </summary>
		internal object ToObject()
		{
			var dic = new Dictionary<string, object>
			{
				{ "id", 登録番号 },
				{ "name", 氏名 },
				{ "classification", 級別 },
				{ "absent", 欠場 },
				{ "woman", 女性 },
			};

			if(今節結果 != null)
			{
				dic.Add("affiliate", 支部);
				dic.Add("hometown", 出身地);
				dic.Add("age", 年齢);
				dic.Add("weight", 体重);
				dic.Add("F-Count", フライング数);
				dic.Add("L-Count", 出遅れ数);
				dic.Add("Average-ST", 平均スタートタイミング);
				dic.Add("nationalRatio", 全国勝率);
				dic.Add("nationalRatio2", 全国二連対率);
				dic.Add("nationalRatio3", 全国三連対率);
				dic.Add("localRatio", 当地勝率);
				dic.Add("localRatio2", 当地二連対率);
				dic.Add("localRatio3", 当地三連対率);
				dic.Add("motorNumber", モーター番号);
				dic.Add("motorRatio2", モーター二連対率);
				dic.Add("motorRatio3", モーター三連対率);
				dic.Add("boatNumber", ボート番号);
				dic.Add("boatRatio2", ボート二連対率);
				dic.Add("boatRatio3", ボート三連対率);
				// A saved 0 means no other race; FromObject also falls back to 0 when the key is
				// absent.
				dic.Add("otherRace", 早見);

				var l1 = new List<object>();
				dic.Add("recentResult", l1);
				foreach(var kk in 今節結果)
				{
					if(kk != null)
					{
						var l2 = new List<object>();
						l1.Add(l2);

						// All five parts are stored as strings, and FromObject parses them back
						// with TryParse.
						l2.Add(kk.レース番号.ToString());
						// The lane becomes one digit character: 枠 3 gives index 2, which is "3".
						// FromObject reverses this with the character minus '0'.
						l2.Add("123456789".ElementAt((int)kk.枠 - 1).ToString());
						l2.Add(kk.進入コース.ToString());
						l2.Add(kk.スタートタイミング.ToString());
						l2.Add(kk.成績.ToString());
					}
					else
					{
						l1.Add(null);
					}
				}
			}

			if(部品交換 != null)
			{
				dic.Add("exhibitionTime", 展示タイム);
				dic.Add("tilt", チルト);
				dic.Add("propeller", プロペラ);
				dic.Add("adjustWeight", 調整重量);
				var l1 = new List<object>();
				foreach(var s in 部品交換)
				{
					l1.Add(s);
				}
				dic.Add("replacement", l1);

				if(前走成績 != null)
				{
					l1 = new List<object>();
					l1.Add(前走成績.R);
					// The lane is stored as an int; FromObject casts it back through long to Lane.
					l1.Add((int)前走成績.枠);
					l1.Add(前走成績.進入);
					l1.Add(前走成績.ST);
					l1.Add(前走成績.着順);
					l1.Add(前走成績.url);
					dic.Add("previousResults", l1);
				}
			}

			// The return value is ignored because the keys are added straight into dic.
			レーサー検索ToObject(dic);
			return dic;
		}

		/// <summary>
		/// Reverses レーサー検索ToObject. Integers arrive as long, hence the (int)(long) casts. Profile
		/// keys are read only when "resultsByCourse" exists. A statistic whose slot is null leaves
		/// the property unchanged.
		/// </summary>
		void レーサー検索FromObject(Dictionary<string, object> dic)
		{
			if(dic.ContainsKey("resultsByCourse"))
			{
				DateTime birth;
				// The birth date is stored as DateTime.ToString() text and re-parsed; a failed
				// parse leaves 生年月日 unchanged.
				if(dic.ContainsKey("birth") && DateTime.TryParse((string)dic["birth"], out birth)) 生年月日 = birth;
				if(dic.ContainsKey("height")) 身長 = (int)(long)dic["height"];
				if(dic.ContainsKey("blood")) 血液型 = (string)dic["blood"];
				if(dic.ContainsKey("period")) 登録期 = (int)(long)dic["period"];

				List<Object> data = (List<Object>)dic["resultsByCourse"];
				// Index 0 is the placeholder written by レーサー検索ToObject, so a valid list has five
				// entries.
				if(data != null && 4 < data.Count)
				{
					if(data[1] != null)
					{
						var l1 = new List<double>();
						foreach(double d in (List<Object>)data[1])
						{
							l1.Add(d);
						}
						コース別進入率 = l1.AsReadOnly();
					}

					if(data[2] != null)
					{
						var l1 = new List<List<double>>();
						foreach(var l2 in (List<object>)data[2])
						{
							if(l2 == null)
							{
								l1.Add(null);
							}
							else
							{
								var l3 = new List<double>();
								l1.Add(l3);

								foreach(var d in (List<object>)l2)
								{
									l3.Add((double)d);
								}
							}
						}
						コース別3連対率 = Array.AsReadOnly(l1.Select(x => x.AsReadOnly()).ToArray());
					}

					if(data[3] != null)
					{
						var l1 = new List<double>();
						foreach(double d in (List<Object>)data[3])
						{
							l1.Add(d);
						}
						コース別平均スタートタイミング = l1.AsReadOnly();
					}

					if(data[4] != null)
					{
						var l1 = new List<double>();
						foreach(double d in (List<Object>)data[4])
						{
							l1.Add(d);
						}
						コース別スタート順 = l1.AsReadOnly();
					}
				}
			}

			// Each grade value is cast to string, matching the string values the season page
			// parser produces.
			if(dic.ContainsKey("aggregationPeriod"))
			{
				集計期間 = (string)dic["aggregationPeriod"];

				if(dic.ContainsKey("gradesByTerm"))
				{
					var ddd = new Dictionary<string, string>();
					foreach(var kv in (Dictionary<string, object>)dic["gradesByTerm"])
					{
						ddd.Add(kv.Key, (string)kv.Value);
					}
					期別成績 = new ReadOnlyDictionary<string, string>(ddd);
				}
			}
		}

		/// <summary>
		/// Turns a missing value into "" rather than null, and trims surrounding spaces otherwise.
		/// </summary>
		string TrimNullOrString(object str)
		{
			return (str != null) ? ((string)str).Trim() : "";
		}

		/// <summary>
		/// Restores the state saved by ToObject. "absent" must always be present. The race-card and
		/// exhibition groups are read only when their marker keys exist, and racer-search data is
		/// restored last.
		/// </summary>
		internal void FromObject(Dictionary<string, object> dic)
		{
			欠場 = (bool)dic["absent"];
			if(dic.ContainsKey("recentResult"))
			{
				支部 = TrimNullOrString(dic["affiliate"]);
				出身地 = TrimNullOrString(dic["hometown"]);
				年齢 = (int)(long)dic["age"];
				{
					var obj = dic["weight"];
					// A whole number such as a weight of 52 is stored as a JSON integer and
					// returns as long. The type check therefore accepts both Double and long.
					体重 = (obj.GetType() == typeof(Double)) ? (Double)obj : (long)obj;
				}
				フライング数 = (int)(long)dic["F-Count"];
				出遅れ数 = (int)(long)dic["L-Count"];
				{
					var obj = dic["Average-ST"];
					平均スタートタイミング = (obj.GetType() == typeof(Double)) ? (Double)obj : (long)obj;
				}
				{
					var obj = dic["nationalRatio"];
					全国勝率 = (obj.GetType() == typeof(Double)) ? (Double)obj : (long)obj;
				}
				{
					var obj = dic["nationalRatio2"];
					全国二連対率 = (obj.GetType() == typeof(Double)) ? (Double)obj : (long)obj;
				}
				{
					var obj = dic["nationalRatio3"];
					全国三連対率 = (obj.GetType() == typeof(Double)) ? (Double)obj : (long)obj;
				}
				{
					var obj = dic["localRatio"];
					当地勝率 = (obj.GetType() == typeof(Double)) ? (Double)obj : (long)obj;
				}
				{
					var obj = dic["localRatio2"];
					当地二連対率 = (obj.GetType() == typeof(Double)) ? (Double)obj : (long)obj;
				}
				{
					var obj = dic["localRatio3"];
					当地三連対率 = (obj.GetType() == typeof(Double)) ? (Double)obj : (long)obj;
				}
				モーター番号 = (int)(long)dic["motorNumber"];
				{
					var obj = dic["motorRatio2"];
					モーター二連対率 = (obj.GetType() == typeof(Double)) ? (Double)obj : (long)obj;
				}
				{
					var obj = dic["motorRatio3"];
					モーター三連対率 = (obj.GetType() == typeof(Double)) ? (Double)obj : (long)obj;
				}
				ボート番号 = (int)(long)dic["boatNumber"];
				{
					var obj = dic["boatRatio2"];
					ボート二連対率 = (obj.GetType() == typeof(Double)) ? (Double)obj : (long)obj;
				}
				{
					var obj = dic["boatRatio3"];
					ボート三連対率 = (obj.GetType() == typeof(Double)) ? (Double)obj : (long)obj;
				}

				早見 = dic.ContainsKey("otherRace") ? (int)(long)dic["otherRace"] : 0;

				var l1 = new List<簡易結果>();

				if(dic["recentResult"] != null)
				{
					// A null entry stays null to keep positions. An entry whose race number,
					// course or ST fails to parse is logged and dropped, so the list can be
					// shorter than the saved one.
					foreach(var k1 in (List<object>)dic["recentResult"])
					{
						if(k1 != null)
						{
							var l2 = (List<object>)k1;
							int i;
							if(!int.TryParse((string)l2[0], out i))
							{
								AppUtil.Put(AppUtil.caution, $"レース番号:{(string)l2[0]}");
							}
							else
							{
								// The lane is read from the first digit character, for example "3"
								// gives lane 3.
								Lane j = (Lane)(((string)l2[1])[0] - '0');
								int k;
								if(!int.TryParse((string)l2[2], out k))
								{
									AppUtil.Put(AppUtil.caution, $"進入コース:{(string)l2[2]}");
								}
								else
								{
									Double l;
									if(!Double.TryParse((string)l2[3], out l))
									{
										AppUtil.Put(AppUtil.caution, $"スタートタイミング:{(string)l2[3]}");
									}
									else
									{
										l1.Add(new 簡易結果(i, j, k, l, (string)l2[4]));
									}
								}
							}
						}
						else
						{
							l1.Add(null);
						}
					}
				}

				今節結果 = l1.AsReadOnly();
			}

			if(dic.ContainsKey("replacement"))
			{
				展示タイム = TrimNullOrString(dic["exhibitionTime"]);
				チルト = TrimNullOrString(dic["tilt"]);
				プロペラ = TrimNullOrString(dic["propeller"]);
				{
					var obj = dic["adjustWeight"];
					調整重量 = (obj.GetType() == typeof(Double)) ? (Double)obj : (long)obj;
				}

				if(dic["replacement"] != null)
				{
					var l1 = new List<string>();
					foreach(var a1 in (List<Object>)dic["replacement"])
					{
						l1.Add((string)a1);
					}
					部品交換 = l1.ToArray();
				}

				if(dic.ContainsKey("previousResults") && dic["previousResults"] != null)
				{
					var a2 = (List<Object>)dic["previousResults"];
					// The six elements follow the order ToObject writes: R, lane, 進入, ST, 着順, url.
					前走成績 = new 前走成績要素((int)(long)a2[0], (Lane)((int)(long)a2[1]), (string)a2[2], (string)a2[3], (string)a2[4], (string)a2[5]);
				}
			}
			レーサー検索FromObject(dic);
		}

		/// <summary>
		/// Parses one racer's part of the pre-race page, starting at element i, with limit as the
		/// last allowed index. Each step returns as soon as an element is missing or past limit.
		/// Fields already set are kept, and later ones stay untouched.
		/// </summary>
		internal void 直前情報(CheatHtml doc, int limit, int i)
		{
			// 展示・部品交換・前走
			if(doc.getAttribs(i).Contains("is-miss")) 欠場 = true;

			// 展示タイム  チルト  プロペラ
			if((i = doc.nextElementByTagName(i, "td", "td", "td", "td", "td")) < 0 || limit < i) return;
			展示タイム = doc.getContent(i).Replace("&nbsp;", "").Trim();
			if((i = doc.nextElementByTagName(i + 1, "td")) < 0 || limit < i) return;
			チルト = doc.getContent(i).Replace("&nbsp;", "").Trim();
			if((i = doc.nextElementByTagName(i + 1, "td")) < 0 || limit < i) return;
			プロペラ = doc.getContent(i).Replace("&nbsp;", "").Trim();
			int end;
			// The closing /ul bounds the parts list; each li before it becomes one 部品交換 entry with
			// &nbsp; removed.
			if((end = doc.nextElementByTagName(i + 1, "/ul")) < 0 || limit < end) return;

			var l1 = new List<string>();
			while(0 <= (i = doc.nextElementByTagName(i + 1, "li")) && i <= end)
			{
				l1.Add(doc.getContents(i).Replace("&nbsp;", "").Trim());
			}
			部品交換 = l1.ToArray();

			// The index found here is discarded, because the next search restarts from end. This
			// line only stops the method when that element is missing or past limit.
			if((i = doc.nextElementByTagName(end, "tr", "tr", "td")) < 0 || limit < i) return;
			if((i = doc.nextElementByTagName(end, "td", "td")) < 0 || limit < i) return;
			var 枠色 = doc.getContent(i).Replace("&nbsp;", "");
			// The previous-race block is built only when this cell has content. Int32.Parse throws
			// on non-numeric content.
			if(!String.IsNullOrEmpty(枠色))
			{
				var 枠 = doc.getAttrib(i, "class").Replace("is-boatColor", "").Trim();
				if((i = doc.nextElementByTagName(i, "tr", "td", "td")) < 0 || limit < i) return;
				var 級 = doc.getContent(i).Replace("&nbsp;", "").Trim();
				if((i = doc.nextElementByTagName(i, "tr", "td", "td", "td")) < 0 || limit < i) return;
				var 氏名 = doc.getContent(i).Replace("&nbsp;", "").Trim();
				if((i = doc.nextElementByTagName(i, "tr", "td", "td", "a")) < 0 || limit < i) return;
				var s1 = doc.getContent(i).Trim();
				var s2 = Config.GetInstance().raceDataSite;
				// With an empty link text, both the text and the URL become "". Otherwise the URL
				// is raceDataSite followed by the href.
				if(String.IsNullOrEmpty(s1))
				{
					s2 = s1 = "";
				}
				else
				{
					s2 += doc.getAttrib(i, "href");
				}
				// The values are passed in the order ToObject reads back as R, 枠, 進入, ST, 着順, url.
				前走成績 = new 前走成績要素(Int32.Parse(枠色), BoatDef.ToLane(枠), 級, 氏名, s1, s2);
			}

			double d;
			// Reads from whichever element i last pointed to: the empty frame cell, or the
			// previous-race link.
			if(double.TryParse(doc.getContent(i), out d)) 調整重量 = d;
		}

		/// <summary>
		/// Parses one racer block of the race card, starting at the element holding the class. It
		/// follows is-fs18 for the name and is-fs11 for branch/hometown and age/weight. Then come
		/// five is-lineH2 groups of three values: F, L, average ST; national; local; motor; boat. A
		/// value is assigned only when it parses. Returns false when a structural element is
		/// missing, which leaves the earlier fields filled but 今節結果 unset.
		/// </summary>
		private bool 共通情報(CheatHtml doc, bool 欠場, int i)
		{
			// Only turns absence on; a false argument never clears an earlier true.
			if(欠場 == true) this.欠場 = 欠場;

			if(級別 == null) 級別 = doc.getContent(i).Trim();

			if((i = doc.nextElementByAttrib(i, "is-fs18")) < 0) return false;
			if(氏名 == null) 氏名 = doc.getContents(i).Trim();

			if((i = doc.nextElementByAttrib(i, "is-fs11")) < 0) return false;
			int n;
			double d;

			var s1 = doc.getContent(i++);
			if(s1 == null) return false;
			// Text like "東京/埼玉" splits into branch and hometown.
			var ss1 = s1.Split('/');
			if(ss1.Length < 2) return false;
			支部 = ss1[0].Trim();
			出身地 = ss1[1].Trim();

			s1 = doc.getContent(i++);
			if(s1 == null) return false;
			var ss2 = s1.Split('/');
			if(ss2.Length < 2) return false;
			// Text like "30歳/52.0kg" gives 30 and 52.0.
			if(int.TryParse(ss2[0].Trim().Replace("歳", ""), out n)) 年齢 = n;
			if(double.TryParse(ss2[1].Trim().Replace("kg", ""), out d)) 体重 = d;

			if((i = doc.nextElementByAttrib(i, "is-lineH2")) < 0) return false;
			// "F1" gives 1 and "L0" gives 0; i++ moves to the next cell of the group.
			if(int.TryParse(doc.getContent(i++).Replace("F", ""), out n)) フライング数 = n;
			if(int.TryParse(doc.getContent(i++).Replace("L", ""), out n)) 出遅れ数 = n;
			if(double.TryParse(doc.getContent(i), out d)) 平均スタートタイミング = d;

			if((i = doc.nextElementByAttrib(i, "is-lineH2")) < 0) return false;
			if(double.TryParse(doc.getContent(i++), out d)) 全国勝率 = d;
			if(double.TryParse(doc.getContent(i++), out d)) 全国二連対率 = d;
			if(double.TryParse(doc.getContent(i), out d)) 全国三連対率 = d;

			if((i = doc.nextElementByAttrib(i, "is-lineH2")) < 0) return false;
			if(double.TryParse(doc.getContent(i++), out d)) 当地勝率 = d;
			if(double.TryParse(doc.getContent(i++), out d)) 当地二連対率 = d;
			if(double.TryParse(doc.getContent(i), out d)) 当地三連対率 = d;

			if((i = doc.nextElementByAttrib(i, "is-lineH2")) < 0) return false;
			if(int.TryParse(doc.getContent(i++), out n)) モーター番号 = n;
			if(double.TryParse(doc.getContent(i++), out d)) モーター二連対率 = d;
			if(double.TryParse(doc.getContent(i), out d)) モーター三連対率 = d;

			if((i = doc.nextElementByAttrib(i, "is-lineH2")) < 0) return false;
			if(int.TryParse(doc.getContent(i++), out n)) ボート番号 = n;
			if(double.TryParse(doc.getContent(i++), out d)) ボート二連対率 = d;
			if(double.TryParse(doc.getContent(i), out d)) ボート三連対率 = d;

			int end, start;
			// The closing /tr of this racer's first row bounds the search for the rowspan cells.
			if((end = doc.nextElementByTagName(i, "/tr")) < 0) return false; // 今節成績開始位置

			start = doc.nextElementByAttrib(i, "rowspan="); // モーターのrow
			if(start < 0 || end <= start) return false;

			var end2 = doc.nextElementByAttrib(start + 1, "rowspan="); // 早見のrow
			if(end2 < 0 || end < end2) return false;
			// The href's "rno=" value sets 早見. For "...?rno=7&jcd=..." the substring between
			// "rno=" and the first "&" is "7". Without "rno=", IndexOf gives -1, so aa1 is 3 and
			// the check fails.
			var s2 = doc.getAttrib(end2 + 1, "href"); // 早見の略対象

			if(s2 != null)
			{
				var aa1 = s2.IndexOf("rno=") + 4;
				if(4 <= aa1)
				{
					var aa2 = s2.IndexOf("&");
					int tmp;
					if(int.TryParse((0 <= aa2) ? s2.Substring(aa1, aa2 - aa1) : s2.Substring(aa1), out tmp)) 早見 = tmp;
				}
			}

			if((i = doc.nextElementByTagName(start + 1, "td")) < 0 || end2 <= i) return false;

			var l1 = new List<簡易結果>();
			// Walks the current-meet cells between the motor cell and end2 and stops at an
			// is-outColor cell. A cell with an is-boatColorN class and numeric content becomes a
			// result with that race number and lane N. Any other cell adds null so columns stay
			// aligned.
			for(; 0 <= i && i < end2; i = doc.nextElementByTagName(i + 1, "td"))
			{
				s2 = doc.getAttribs(i);
				if(s2.Contains("is-outColor")) break;

				var s22 = s2.IndexOf("is-boatColor");
				if(0 <= s22)
				{
					// The character right after "is-boatColor" is the lane digit.
					char c = s2[s22 + "is-boatColor".Length];
					if("0123456789".Contains(c))
					{
						int tmp;
						if(int.TryParse(s2 = doc.getContent(i), out tmp))
						{
							l1.Add(new 簡易結果(tmp, (Lane)(c - '0'), 0, 0, null));
							continue;
						}
						else
						{
							AppUtil.Put(AppUtil.caution, $"レース番号:{s2}");
						}
					}
				}
				l1.Add(null);
			}

			// The next three rows give entry course, start timing and result, one cell per entry
			// of l1, nulls included. A row with fewer cells makes the method return false.
			if(0 <= (i = doc.nextElementByTagName(i, "tr")))
			{
				end = doc.nextElementByTagName(i, "/tr");
				foreach(var c in l1)
				{
					if((i = doc.nextElementByTagName(i + 1, "td")) < 0 || end <= i) return false;
					if(c != null)
					{
						s2 = doc.getContent(i).Replace("&nbsp;", "").Trim();
						if(!String.IsNullOrEmpty(s2))
						{
							int n2;
							if(int.TryParse(s2, out n2))
							{
								c.進入コース = n2;
							}
							else
							{
								AppUtil.Put(AppUtil.caution, $"進入コース:{s2}");
							}
						}
					}
				}
			}

			if(0 <= (i = doc.nextElementByTagName(i, "tr")))
			{
				end = doc.nextElementByTagName(i, "/tr");
				foreach(var c in l1)
				{
					if((i = doc.nextElementByTagName(i + 1, "td")) < 0 || end <= i) return false;
					if(c != null)
					{
						s2 = doc.getContent(i).Replace("&nbsp;", "").Trim();
						if(!String.IsNullOrEmpty(s2))
						{
							double d2;
							if(Double.TryParse(s2, out d2))
							{
								c.スタートタイミング = d2;
							}
							else
							{
								AppUtil.Put(AppUtil.caution, $"スタートタイミング:{s2}");
							}
						}
					}
				}
			}

			if(0 <= (i = doc.nextElementByTagName(i, "tr")))
			{
				end = doc.nextElementByTagName(i, "/tr");
				foreach(var c in l1)
				{
					if((i = doc.nextElementByTagName(i + 1, "td")) < 0 || end <= i) return false;
					if(c != null)
					{
						c.成績 = doc.getContents(i);
					}
				}
			}

			今節結果 = l1.AsReadOnly();
			return true;
		}

		/// <summary>
		/// Scans the whole race card for is-fs12 markers, one per racer, and parses the
		/// registration number from the next is-fs11 content. Existing 選手 entries are reused by
		/// position. A missing one is created with 枠番 equal to its position plus one. The original
		/// array is returned when nothing was created; otherwise the new array is returned, holding
		/// only the racers found. The instance parse result is ignored.
		/// </summary>
		internal static レーサー[] 共通情報(CheatHtml doc, レース race, レーサー[] 選手)
		{
			var l1 = new List<レーサー>();

			bool flg = false;
			int i = 0;
			while(0 <= (i = doc.nextElementByAttrib(i, "is-fs12")))
			{
				var 欠場 = false;
				if(doc.getAttribs(i).Contains("is-miss")) 欠場 = true;

				if((i = doc.nextElementByAttrib(i, "is-fs11")) >= 0)
				{
					int n;
					if(int.TryParse(doc.getContent(i++).Replace("/", "").Trim(), out n))
					{
						レーサー r;
						if(選手 == null || 選手.Length <= l1.Count || 選手[l1.Count] == null)
						{
							flg = true;
							r = new レーサー(race, l1.Count + 1, n, null, null);
						}
						else
						{
							r = 選手[l1.Count];
						}

						r.共通情報(doc, 欠場, i);
						l1.Add(r);
					}
				}
				// Moves past the current element so the next is-fs12 search does not find the same
				// one.
				i++;
			}

			return !flg ? 選手 : l1.ToArray();
		}

		/// <summary>
		/// Shared first step for both racer-search pages. It fills 氏名 from the racer1_bodyName
		/// paragraph if empty. While 血液型 is empty it reads the dt/dd pairs of the first dl: "170cm"
		/// gives 170, "A型" gives "A", "100期" gives 100. Returns true when the dl is found or 血液型
		/// was already set. Otherwise it resets the per-course statistics to null, 集計期間 to "" and
		/// the grades to empty, and returns false so the caller skips page parsing.
		/// </summary>
		bool レーサー検索共通(CheatHtml doc)
		{
			if(String.IsNullOrEmpty(氏名))
			{
				int i = 0;
				while(0 <= (i = doc.nextElementByTagName(i, "p")))
				{
					if(doc.getAttrib(i, "class").Contains("racer1_bodyName"))
					{
						氏名 = doc.getContent(i).Trim();
						break;
					}
					i++;
				}
			}

			if(String.IsNullOrEmpty(血液型))
			{
				int i;
				int end;
				if(0 <= (i = doc.nextElementByTagName(0, "dl")))
				{
					if(0 <= (end = doc.nextElementByTagName(i, "/dl")))
					{
						for(; 0 <= (i = doc.nextElementByTagName(i, "dt")) && i < end; ++i)
						{
							var s1 = doc.getContent(i++);
							if(0 <= (i = doc.nextElementByTagName(i, "dd")) && i < end)
							{
								var s2 = doc.getContent(i++);

								switch(s1)
								{
								case "生年月日":
									DateTime birth;
									if(DateTime.TryParse(s2, out birth)) 生年月日 = birth;
									break;
								case "身長":
									int n;
									if(int.TryParse(s2.Replace("cm", ""), out n)) 身長 = n;
									break;
								case "血液型":
									血液型 = s2.Replace("型", "");
									break;
								case "登録期":
									if(int.TryParse(s2.Replace("期", ""), out n)) 登録期 = n;
									break;
								}
							}
						}
						return true;
					}
				}

				コース別進入率 = コース別平均スタートタイミング = コース別スタート順 = null;
				コース別3連対率 = null;
				集計期間 = "";
				期別成績 = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());

				return false;
			}
			return true;
		}

		/// <summary>
		/// Downloads the course page unless html is given, parses it into the course statistics and
		/// returns the html. Any exception is logged and gives null. Section headings are th
		/// elements with is-alignL, and fewer than four makes it return null. Within each section,
		/// every is-borderTopNone th whose progress-bar div lies before the next section is paired
		/// as (course label, bar index).
		/// </summary>
		internal string Downloadコース別成績(string html = null)
		{
			try
			{
				CheatHtml doc;

				if(html == null)
				{
					using(WebClient wc = new WebClient())
					{
						wc.Encoding = System.Text.Encoding.UTF8;
						html = wc.DownloadString($"{Config.GetInstance().raceDataSite}/owpc/pc/data/racersearch/course?toban={登録番号}");
					}
				}

				doc = new CheatHtml(html);

				if(レーサー検索共通(doc))
				{
					var l1 = new List<int>();

					int i = 0;
					while(0 <= (i = doc.nextElementByTagName(i, "th")))
					{
						if(doc.getAttrib(i, "class").Contains("is-alignL"))
						{
							l1.Add(i);
						}
						i++;
					}

					if(l1.Count < 4) return null;

					for(int j = 0; j < l1.Count; j++)
					{
						List<KeyValuePair<string, int>> l2 = new List<KeyValuePair<string, int>>();

						for(i = l1[j]; 0 <= (i = doc.nextElementByTagName(i, "th")) && (l1.Count <= j + 1 || i < l1[j + 1]);)
						{
							if(doc.getAttrib(i, "class").Contains("is-borderTopNone"))
							{
								var s1 = doc.getContent(i).Trim();
								for(; 0 <= (i = doc.nextElementByTagName(i, "div")) && (l1.Count <= j + 1 || i < l1[j + 1]); ++i)
								{
									if(doc.getAttrib(i, "class").Contains("table1_progress2Bar"))
									{
										l2.Add(new KeyValuePair<string, int>(s1, i));
										break;
									}
								}
							}
							i++;
						}
						var key = doc.getContent(l1[j]).Trim();
						if(key == "コース別3連対率")
						{
							// Each course's three rates are read from is-progress spans: the width
							// percentage is the value, and the next element's class minus
							// "is-progress" gives the rank. For example, "width:35.5%" followed by
							// "is-progress1" gives rank 1 = 35.5. Missing ranks become 0.0, and
							// course label 2 fills slot 1.
							var l3 = new List<List<double>>(new List<double>[l2.Count]);
							for(int k = 0; k < l2.Count; k++)
							{
								var d = new Dictionary<int, double>();
								var kv2 = l2[k];
								for(i = kv2.Value; 0 <= (i = doc.nextElementByTagName(i, "span"));)
								{
									if(k + 1 < l2.Count)
									{
										kv2 = l2[k + 1];
										if(kv2.Value <= i) break;
									}
									else
									{
										if(j + 1 < l1.Count && l1[j + 1] <= i) break;
									}

									if(doc.getAttrib(i, "class") == "is-progress")
									{
										double d2;
										int n;
										if(Double.TryParse(doc.getAttrib(i, "style").Trim().Replace("width:", "").Replace("%", "").Trim(), out d2) &&
												Int32.TryParse(doc.getAttrib(i + 1, "class").Replace("is-progress", ""), out n))
										{
											d.Add(n, d2);
										}
									}
									++i;
								}

								kv2 = l2[k];
								int num;
								if(Int32.TryParse(kv2.Key, out num))
								{
									var l4 = new List<double>();

									for(i = 1; i <= 3; ++i)
									{
										l4.Add(d.ContainsKey(i) ? d[i] : 0.0);
									}
									l3[num - 1] = l4;
								}
							}

							コース別3連対率 = Array.AsReadOnly(l3.Select(x => x.AsReadOnly()).ToArray());
						}
						else if(key == "コース別進入率" || key == "コース別平均スタートタイミング" || key == "コース別スタート順")
						{
							// For these single-value sections, the value is the
							// table1_progress2Label text with "%" removed. Unparsable text gives
							// 0.0, and the course label n fills slot n-1.
							var l3 = new List<double>(new double[l2.Count]);
							for(int k = 0; k < l2.Count; k++)
							{
								var kv2 = l2[k];
								for(i = kv2.Value; 0 <= (i = doc.nextElementByTagName(i, "span"));)
								{
									if(k + 1 < l2.Count)
									{
										kv2 = l2[k + 1];
										if(kv2.Value <= i) break;
									}
									else
									{
										if(j + 1 < l1.Count && l1[j + 1] <= i) break;
									}

									if(doc.getAttrib(i, "class") == "table1_progress2Label")
									{
										kv2 = l2[k];
										int num;
										if(Int32.TryParse(kv2.Key, out num))
										{
											double d;
											if(Double.TryParse(doc.getContent(i).Trim().Replace("%", "").Trim(), out d))
											{
												l3[num - 1] = d;
											}
											else
											{
												l3[num - 1] = 0.0;
											}
										}
									}
									++i;
								}
							}

							switch(key)
							{
							case "コース別進入率": コース別進入率 = l3.AsReadOnly(); break;
							case "コース別平均スタートタイミング": コース別平均スタートタイミング = l3.AsReadOnly(); break;
							case "コース別スタート順": コース別スタート順 = l3.AsReadOnly(); break;
							}
						}
					}
				}

				AppUtil.Put(AppUtil.information, $"EC {(race != null ? race.レースコード : "-")} {登録番号}");

				return html;
			}
			catch(Exception ex)
			{
				AppUtil.Put(AppUtil.caution, $"{登録番号} {ex.Message}");

				return null;
			}
		}

		/// <summary>
		/// Downloads the season page unless html is given, and returns it, or null after logging an
		/// exception. 集計期間 is the text after the full-width colon in the first h-alignR element
		/// following a div with class "text". With no colon the [1] index throws and the method
		/// returns null. Each th with the bold heading classes is paired with the next td, and a
		/// repeated heading overwrites the earlier value.
		/// </summary>
		internal string Download期別成績(string html = null)
		{
			try
			{
				CheatHtml doc;

				if(html == null)
				{
					using(WebClient wc = new WebClient())
					{
						wc.Encoding = System.Text.Encoding.UTF8;
						html = wc.DownloadString($"{Config.GetInstance().raceDataSite}/owpc/pc/data/racersearch/season?toban={登録番号}");
					}
				}

				doc = new CheatHtml(html);

				if(レーサー検索共通(doc))
				{
					int i = 0;

					while(0 <= (i = doc.nextElementByTagName(i, "div")))
					{
						if(doc.getAttrib(i, "class") == "text")
						{
							if(0 < (i = doc.nextElementByAttrib(i, "h-alignR")))
							{
								集計期間 = doc.getContent(i).Split('：')[1];
								break;
							}
						}
						i++;
					}

					var dic = new Dictionary<string, string>();
					i = 0;
					while(0 <= (i = doc.nextElementByTagName(i, "th")))
					{
						if(doc.getAttrib(i, "class").Contains("is-thColor10 is-alignL is-fBold"))
						{
							int j = doc.nextElementByTagName(i, "td");
							if(0 < j)
							{
								dic[doc.getContent(i)] = doc.getContent(j);
							}
						}
						i++;
					}
					期別成績 = new ReadOnlyDictionary<string, string>(dic);
				}

				AppUtil.Put(AppUtil.information, $"SG {race?.レースコード} {登録番号}");

				return html;
			}
			catch(Exception ex)
			{
				AppUtil.Put(AppUtil.caution, $"{登録番号} {ex.Message}");

				return null;
			}
		}

		/// <summary>
		/// The worker starts in its constructor, so the returned thread is already running.
		/// </summary>
		public WorkerThread CreateDownloadThreadコース別成績(レース race, int index)
		{
			return new DownloadThreadコース別成績(race, index);
		}

		/// <summary>
		/// Copies the woman flag and, when it parses, the registration period. Absence is only ever
		/// set to true. Returns true only when 欠場 changes from false to true.
		/// </summary>
		internal bool ReflectRaceInfo(BoatMap boatMap, RacerMap racerMap)
		{
			女性 = racerMap.isWoman;
			int n;
			if(int.TryParse(racerMap.period, out n)) 登録期 = n;

			var absent = boatMap.isNoEntry || boatMap.isAbsent;
			if(absent && 欠場 != absent)
			{
				欠場 = absent;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Background worker for the racer at race.選手s[index]; it reads and writes that entry, not
		/// the instance that created it.
		/// </summary>
		class DownloadThreadコース別成績:WorkerThread
		{
			/// <summary>
			/// DownloadAll fetches both pages, DownloadCourse only the course page, Reload restores
			/// the cached text, and Notify only tells the form.
			/// </summary>
			enum Next { DownloadAll, DownloadCourse, Reload, Notify }

			レース race;
			int index;

			public DownloadThreadコース別成績(レース race, int index)
			{
				this.race = race;
				this.index = index;
				Start();
			}

			/// <summary>
			/// Term grades present means only missing course statistics are fetched. Course
			/// statistics present means only term grades are fetched. Otherwise the per-racer cache
			/// is read, and a parse error deletes the cache file, which leads to DownloadAll. Every
			/// path that writes the cache does so from レーサー検索ToObject. Posting message 8000 to the
			/// form signals new data.
			/// </summary>
			protected override void DoSomething()
			{
				var cache = new Cache(race.選手s[index].登録番号);

				if(race.選手s[index].集計期間 != null)
				{
					if(race.選手s[index].コース別進入率 == null && race.選手s[index].Downloadコース別成績() != null)
					{
						try
						{
							if(race.form != null) race.form.PostMessage(8000, 1, 0);
						}
						finally
						{
							// Inside finally, the cache is written even if PostMessage throws.
							cache.Write(race.選手s[index].レーサー検索ToObject().Stringify());
						}
					}
					return;
				}

				if(race.選手s[index].コース別進入率 != null)
				{
					if(race.選手s[index].Download期別成績() != null)
					{
						try
						{
						}
						finally
						{
							cache.Write(race.選手s[index].レーサー検索ToObject().Stringify());
						}
					}
					return;
				}

				string str = null;
				bool cached = false;
				try
				{
					str = cache.Read();
					if(str != null)
					{
						race.選手s[index].レーサー検索FromObject((Dictionary<string, object>)(new JSON()).Parse(str));
						cached = true;
					}
				}
				catch(Exception ex)
				{
					AppUtil.Put(AppUtil.caution, $"{race.選手s[index].登録番号} {ex.Message} Trace {ex.StackTrace}");
					File.Delete(cache.cachepath);
				}

				var next = Next.DownloadAll;
				if(cached)
				{
					lock(Cache.lastSync)
					{
						// Cache.lastAccess is shared by all racers and moves only after a
						// successful season fetch. So at most one racer per two-hour window
						// refetches to check the period, while the others compare against
						// Cache.集計期間.
						if(2 < (DateTime.Now - Cache.lastAccess).TotalHours)
						{
							string backup集計期間 = race.選手s[index].集計期間;
							if(race.選手s[index].Download期別成績() != null)
							{
								Cache.lastAccess = DateTime.Now;
								// The shared period keeps the later string by String.Compare. An
								// unchanged period means the cached course data is still current,
								// so the form is only notified; a changed period refetches the
								// course page.
								if(Cache.集計期間 == null || String.Compare(Cache.集計期間, race.選手s[index].集計期間) < 0) Cache.集計期間 = race.選手s[index].集計期間;
								next = (race.選手s[index].集計期間 == backup集計期間) ? Next.Notify : Next.DownloadCourse;
							}
							else
							{
								// A failed fetch may have reset fields in レーサー検索共通, so the cached
								// text is parsed again.
								next = Next.Reload;
							}
						}
						else if(race.選手s[index].集計期間 == Cache.集計期間)
						{
							next = Next.Notify;
						}
					}
				}

				switch(next)
				{
				case Next.DownloadAll:
					if(race.選手s[index].Downloadコース別成績() != null)
					{
						try
						{
							if(race.form != null) race.form.PostMessage(8000, 1, 0);
						}
						catch
						{
						}

						// In DownloadAll the cache is written only after both pages succeed.
						if(race.選手s[index].Download期別成績() != null)
						{
							try
							{
							}
							finally
							{
								cache.Write(race.選手s[index].レーサー検索ToObject().Stringify());
							}
						}
					}
					return;
				case Next.DownloadCourse:
					if(race.選手s[index].Downloadコース別成績() != null)
					{
						try
						{
							if(race.form != null) race.form.PostMessage(8000, 1, 0);
						}
						finally
						{
							cache.Write(race.選手s[index].レーサー検索ToObject().Stringify());
						}
					}
					return;
				case Next.Reload:
					race.選手s[index].レーサー検索FromObject((Dictionary<string, object>)(new JSON()).Parse(str));
					break;
				}

				try
				{
					if(race.form != null) race.form.PostMessage(8000, 1, 0);
				}
				catch
				{
				}
			}

			/// <summary>
			/// Once the racer has both course statistics and a period, clears bit index in
			/// race.goalコース別成績 under a lock on race.選手s; index 2 clears mask 4. Only the thread
			/// whose clear makes it 0 runs the "GradesForEachCourse" handler and writes the race
			/// cache.
			/// </summary>
			protected override void Terminate()
			{
				bool flg = false;
				if(race.選手s[index].コース別進入率 != null && race.選手s[index].集計期間 != null)
				{
					lock(race.選手s)
					{
						race.goalコース別成績 &= ~(1 << index);
						if(race.goalコース別成績 == 0) flg = true;
					}
				}
				if(flg)
				{
					try
					{
					}
					finally
					{
						レース情報.GetInstance().userhandler.Do("GradesForEachCourse", race);
						race.CacheWrite();
					}
				}
				// Cleared whether or not this racer's data was completed.
				race.選手s[index].threadコース別成績 = null;
			}
		}
	}
}
