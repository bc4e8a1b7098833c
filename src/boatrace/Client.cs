/*
 * Runs one logged-in session with a worker reached over three anonymous pipes: either a child
 * process started from AssemblyPath, or an in-process Server given the other ends of the pipes.
 * The public Initialize starts a thread that repeats the private Initialize until isTerminated is
 * set. Each round opens pipes, starts Receiver, logs in, registers with teleboat.manager, waits
 * for the worker to exit, then tears down through Terminate. Receiver stores replies in the shared
 * response field and signals slim. Each Send method writes one command and waits on slim,
 * returning null if no signal comes in time.
 */
using Custom;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace boatrace {
	public class Client : OrderResource, IDisposable {

		private Thread receiveThread;

		/// <summary>
		/// po carries commands and their data, px carries only the TERMINATE control line, and pi
		/// is read by Receiver for replies.
		/// </summary>
		private AnonymousPipeServerStream pi;
		private AnonymousPipeServerStream po;
		private AnonymousPipeServerStream px;

		private StreamReader sr;
		private StreamWriter sw;
		private StreamWriter sx;

		/// <summary>
		/// Serializes the request/reply Send methods, so one waiter at a time owns response and
		/// slim.
		/// </summary>
		private object sync;

		/// <summary>
		/// Reply signal: Receiver sets it when a block completes (only after login, or for /LOGOUT)
		/// and when it exits; each waiter resets it before writing and after waking.
		/// </summary>
		private ManualResetEventSlim slim;

		private Server server;

		private Process pipeClient;

		/// <summary>
		/// Last reply payload written by Receiver; most Send methods clear it first, so a timeout
		/// leaves null.
		/// </summary>
		private string response;

		private string AssemblyPath;

		private TELEBOAT teleboat;

		private AuthInfo authInfo;

		private CallBack callBack;

		public bool isTerminated { get; set; }

		public int ID { get; private set; }

		public bool isLoginComplete { get; private set; }

		public bool isAccountDisabled { get; private set; }

		/// <summary>
		/// Rounds in a row whose login got no reply; any reply resets it, and three or more end the
		/// round with a five-minute pause.
		/// </summary>
		public int continuousFaults { get; private set; }

		/// <summary>
		/// Terminate nulls the thread field, so this is false between rounds.
		/// </summary>
		public bool isAlive {
			get {
				return receiveThread != null && receiveThread.ThreadState != System.Threading.ThreadState.Stopped;
			}
		}

		public Client( int ID , string AssemblyPath = null ) {
			this.ID = ID;
			this.AssemblyPath = AssemblyPath;

			receiveThread = null;

			po = pi = px = null;

			sr = null;
			sw = sx = null;

			sync = new object();

			slim = new ManualResetEventSlim();

			server = null;

			pipeClient = null;

			isTerminated = false;

			isLoginComplete = isAccountDisabled = false;

			continuousFaults = 0;

			authInfo = null;

			callBack = null;
		}

		private void Initialize() {
			// Inheritable so that the client handles can be passed to a child process as
			// command-line strings.
			po = new AnonymousPipeServerStream( PipeDirection.Out , HandleInheritability.Inheritable );
			px = new AnonymousPipeServerStream( PipeDirection.Out , HandleInheritability.Inheritable );
			pi = new AnonymousPipeServerStream( PipeDirection.In , HandleInheritability.Inheritable );

			if( AssemblyPath != null ) {
				pipeClient = new Process();
				pipeClient.StartInfo.FileName = AssemblyPath;
				pipeClient.StartInfo.UseShellExecute = false;
				// The worker gets the po, px and pi client handles, then the ID, separated by
				// spaces.
				pipeClient.StartInfo.Arguments =
						po.GetClientHandleAsString() + " " +
						px.GetClientHandleAsString() + " " +
						pi.GetClientHandleAsString() + " " +
						ID;
				try {
					pipeClient.Start();
					// Releasing the parent's copies lets the pipes report closure once the child
					// ends.
					po.DisposeLocalCopyOfClientHandle();
					px.DisposeLocalCopyOfClientHandle();
					pi.DisposeLocalCopyOfClientHandle();
				} catch {
					// A worker that did not start gets no reply, so the attempt counts as a fault and
					// ends through Terminate below.
					pipeClient.Dispose();
					pipeClient = null;
				}
			} else {
				// The in-process Server gets client streams on the same handles, with mirrored
				// directions.
				server = new Server();
				server.Initialize( new AnonymousPipeClientStream( PipeDirection.In , po.GetClientHandleAsString() ) ,
								   new AnonymousPipeClientStream( PipeDirection.In , px.GetClientHandleAsString() ) ,
								   new AnonymousPipeClientStream( PipeDirection.Out , pi.GetClientHandleAsString() ) ,
								   ID.ToString() );
			}

			sw = new StreamWriter( po );
			sw.AutoFlush = true;
			sx = new StreamWriter( px );
			sx.AutoFlush = true;
			sr = new StreamReader( pi );

			receiveThread = new Thread( Receiver );
			receiveThread.Start();

			string image = "true";

			wrapper = null;
			response = null;

			bool reloaded = false;
			// Clients sharing one teleboat hold loginSync for the LOGIN write and the first wait,
			// so these do not overlap.
			lock( teleboat.loginSync ) {
				slim.Reset();
				// The data line joins the fields with vertical tabs, adds BetPassword only when it
				// is non-empty, and ends with the image flag.
				sw.WriteLine( "LOGIN" + Environment.NewLine + string.Join( "\v" , string.IsNullOrEmpty( authInfo.BetPassword ) ?
					new string[] { authInfo.KanyusyaNo , authInfo.AnsyoNo , authInfo.PassWord , image } :
					new string[] { authInfo.KanyusyaNo , authInfo.AnsyoNo , authInfo.PassWord , authInfo.BetPassword , image } ) );
				if( slim.Wait( 20000 ) ) {
					reloaded = true;
					slim.Reset();
				}
			}

			if( isTerminated ) return;

			// Unless the first wait ended early, wait up to a further 140 seconds (20000 × 7 ms)
			// outside loginSync, for at most 160 seconds in all.
			if( !reloaded && slim.Wait( 20000 * 7 ) ) {
				slim.Reset();
			}

			if( isTerminated ) return;

			// The result is whatever Receiver stored by the time the waits ended: null counts as a
			// fault, while any reply, even ACCOUNT_DISABLED, clears the fault count.
			if( response == null ) {
				SendTerminate( 2207 );
				continuousFaults++;
			} else {
				continuousFaults = 0;
				if( response == "ACCOUNT_DISABLED" ) {
					SendTerminate( 2215 );
					isAccountDisabled = true;
				} else {
					// Any other reply is taken as venue information; isLoginComplete must be true
					// before SendBalanceDisplay, which otherwise returns null.
					レース情報.GetInstance().ReflectJyoInfo( response );
					isLoginComplete = true;
					try {
						// The balance reply is expected as two comma-separated integers:
						// "1000,500" gives ReflectLimitAmount(1000, 500), and a null, short or
						// non-numeric reply is swallowed.
						response = SendBalanceDisplay();
						string[] text;
						text = response.Split( ',' );
						レース情報.GetInstance().ReflectLimitAmount( int.Parse( text[ 0 ] ) , int.Parse( text[ 1 ] ) );
					} catch {
					}
					// Only a logged-in client is enqueued; it is dequeued below once the worker
					// exits.
					teleboat.manager.Enqueue( this );
				}
			}

			// Blocks the round until the worker process or the in-process Server ends.
			if( pipeClient != null ) {
				pipeClient.WaitForExit();
				pipeClient.Close();
				pipeClient = null;
			} else if( server != null ) {
				server.WaitForExit();
			}

			AppUtil.Put( AppUtil.information , string.Format( "Catch For Exit. [{0}]" , ID ) );
			teleboat.manager.Dequeue( this );

			// Closes this round's pipes and stops Receiver before the next round opens new ones.
			Terminate();

			if( isTerminated ) return;
			// Three failed logins in a row give continuousFaults 3, so this sleeps 300000 ms and
			// restarts the count at 0.
			if( 3 <= continuousFaults ) {
				AppUtil.Put( AppUtil.caution , string.Format( "let my head cool down for a while. [{0}]" , ID ) );
				Thread.Sleep( 1000 * 60 * 5 );
				continuousFaults = 0;
			}
		}
		/// <summary>
		/// Stores the session inputs and returns at once. Round exceptions are logged and the loop
		/// continues, a disabled account also terminates teleboat, and Dispose runs when the loop
		/// ends.
		/// </summary>
		public void Initialize( TELEBOAT teleboat , AuthInfo authInfo ) {
			this.teleboat = teleboat;
			this.authInfo = authInfo;
			new Thread( () => {
				do {
					AppUtil.Put( AppUtil.information , string.Format( "Initialize [{0}]" , ID ) );
					try {
						Initialize();
						if( isAccountDisabled ) {
							teleboat.Terminate();
						}
					} catch( Exception e ) {
						AppUtil.Put( AppUtil.caution , string.Format( "Exception {0} Trace {1}" , e.Message , e.StackTrace ) );
					}
					AppUtil.Put( AppUtil.information , string.Format( "Watcher [{0}] {1}" , ID , isTerminated ) );
				} while( !isTerminated );

				Dispose();
			} ).Start();
		}

		/// <summary>
		/// Disposes each writer before its pipe and nulls the fields even if disposal throws. It
		/// then gives Receiver ten 100 ms checks (about one second) to stop before aborting it.
		/// </summary>
		public void Terminate() {
			if( sw != null ) {
				try {
					sw.Dispose();
				} catch {
				}
			}
			sw = null;
			if( po != null ) {
				try {
					po.Dispose();
				} catch {
				}
			}
			po = null;
			if( sx != null ) {
				try {
					sx.Dispose();
				} catch {
				}
			}
			sx = null;
			if( px != null ) {
				try {
					px.Dispose();
				} catch {
				}
			}
			px = null;
			if( sr != null ) {
				try {
					sr.Dispose();
				} catch {
				}
			}
			sr = null;
			if( pi != null ) {
				try {
					pi.Dispose();
				} catch {
				}
			}
			pi = null;

			for( int i = 0 ; i < 10 ; i++ ) {

				Thread.Sleep( 100 );
				if( receiveThread == null ) break;
				if( receiveThread.ThreadState == System.Threading.ThreadState.Stopped ) break;
			}
			if( receiveThread != null ) {
				if( receiveThread.ThreadState != System.Threading.ThreadState.Stopped ) {
					AppUtil.Put( AppUtil.information , string.Format( "receiveThread.Abort. [{0}]" , ID ) );
					receiveThread.Abort();
				}
				receiveThread = null;
			}
			AppUtil.Put( AppUtil.information , string.Format( "Terminated. [{0}]" , ID ) );
		}

		/// <summary>
		/// Reads blocks from pi until the stream ends, TERMINATE arrives or an exception is thrown;
		/// each block starts with a tag line.
		/// </summary>
		private void Receiver() {

			try {
				bool running = true;
				while( running ) {
					string line;
					line = sr.ReadLine();
					if( line == null ) {
						break;
					}

					string tag = line;
					bool notify = false;
					switch( tag ) {
						// LOG lines up to /LOG are written to the application log as one entry and
						// never become a reply.
						case "LOG": {
								List<string> lines;
								lines = new List<string>();
								while( true ) {
									line = sr.ReadLine();
									if( line == null ) {
										running = false;
										break;
									}
									if( line == "/LOG" ) {
										AppUtil.Put( string.Join( Environment.NewLine , lines ) );
										break;
									}
									lines.Add( line );
								}
							}
							break;
						// PROCTREE is answered with TERMINATE on the control pipe.
						case "PROCTREE":
							AppUtil.Put( AppUtil.information , string.Format( "PROCTREE [{0}]" , ID ) );
							SendFinalPush();
							break;
						case "TERMINATE":
							AppUtil.Put( AppUtil.information , string.Format( "TERMINATE [{0}]" , ID ) );
							running = false;
							break;
						case "FAILED":
							AppUtil.Put( AppUtil.caution , string.Format( "FAILED [{0}]" , ID ) );
							notify = true;
							break;
						case "ACCOUNT_DISABLED": {
								response = line;
								notify = true;
							}
							break;
						// /LOGOUT and /VOTE carry exactly one payload line; /LOGOUT also clears
						// isLoginComplete and still wakes the waiter through the tag check below.
						case "/LOGOUT": {
								if( ( response = sr.ReadLine() ) == null ) {
									running = false;
									break;
								}
								isLoginComplete = false;
								notify = true;
							}
							break;
						case "/VOTE": {
								if( ( response = sr.ReadLine() ) == null ) {
									running = false;
									break;
								}
								notify = true;
							}
							break;
						// Any other tag starts a block that ends at slash plus tag: "JYOINFO", a,
						// b, "/JYOINFO" gives "a" and "b" joined by a newline. End of stream
						// inside a block drops it and stops the loop.
						default: {
								string close = "/" + tag;
								List<string> list = new List<string>();
								while( ( line = sr.ReadLine() ) != close ) {
									if( line == null ) {
										running = false;
										break;
									}
									list.Add( line );
								}
								if( !running ) {
									break;
								}

								// RACEINFO blocks go to the SendRaceInfos callback without
								// touching response or slim, so several can arrive during one
								// call.
								if( tag == "RACEINFO" ) {
									try {
										if( callBack != null ) {
											callBack( string.Join( Environment.NewLine , list ) );
										}
									} catch {
									}
									break;
								}

								try {
									response = string.Join( Environment.NewLine , list );
								} catch {
								}
								notify = true;
							}
							break;
					}

					// Waiters are woken only after login completes, and by the logout reply. During
					// login a reply just updates response, and the login waits end by timeout or by
					// Receiver exiting.
					if( notify ) {
						lock( slim ) {
							if( isLoginComplete || tag == "/LOGOUT" ) {
								slim.Set();
							}
						}
					}
				}
			} catch( Exception e ) {
				AppUtil.Put( AppUtil.caution , string.Format( "Exception {0} Trace {1}" , e.Message , e.StackTrace ) );
			}

			// Releases any waiter at once; that waiter sees whatever response holds, possibly
			// null.
			slim.Set();
			AppUtil.Put( AppUtil.information , string.Format( "Receiver TERMINATE [{0}]" , ID ) );
		}

		/// <summary>
		/// Writes TERMINATE and waits up to 3 seconds for slim. A child process then gets 1.5
		/// seconds (15 × 100 ms) to exit before it, or its captured process tree, is killed. With
		/// no child process this returns after the wait.
		/// </summary>
		public void SendTerminate( [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0 ) {
			AppUtil.ProcTree procTree = pipeClient != null ? AppUtil.GetProcTree( pipeClient.Id ) : null;
			AppUtil.Put( AppUtil.information , string.Format( "SendTerminate : {0} [{1}]" , lineNumber , ID ) );
			lock( slim ) {
				// Afterwards the Send methods return null without writing, and ordinary replies no
				// longer signal.
				isLoginComplete = false;
				slim.Reset();
				if( sx != null ) {
					try {
						sx.WriteLine( "TERMINATE" );
					} catch {
					}
				}
				slim.Wait( 3000 );
			}
			AppUtil.Put( AppUtil.caution , string.Format( "Given the Final Push {0} [{1}] procTree {2}" , pipeClient == null ? -1 : pipeClient.Id , ID , procTree != null ) );
			try {
				for( int i = 0 ; i < 15 ; i++ ) {
					if( pipeClient == null || pipeClient.HasExited ) {
						return;
					}
					Thread.Sleep( 100 );
				}
				if( procTree == null ) {
					Process.GetProcessById( pipeClient.Id ).Kill();
					AppUtil.Put( AppUtil.caution , string.Format( "Kill the Process {0} [{1}]" , pipeClient.Id , ID ) );
				} else {
					procTree.KillProcesses( true , 0 );
					AppUtil.Put( AppUtil.caution , string.Format( "Kill the Process {0} [{1}]" , pipeClient.Id , ID ) );
				}
			} catch {
			}
		}
		public void SendFinalPush() {
			AppUtil.Put( AppUtil.information , string.Format( "SendFinalPush : [{0}]" , ID ) );
			if( sx != null ) {
				try {
					sx.WriteLine( "TERMINATE" );
				} catch {
				}
			}
		}

		public delegate void CallBack( string response );

		/// <summary>
		/// A reply within 500 ms returns it; silence terminates the worker and returns null.
		/// </summary>
		public string SendEcho( string s ) {
			lock( sync ) {
				response = null;
				slim.Reset();
				sw.WriteLine( "ECHO" + Environment.NewLine + s );
				if( slim.Wait( 500 ) ) {
					slim.Reset();
					return response;
				}
			}
			AppUtil.Put( AppUtil.caution , string.Format( "TERMINATE [{0}]" , ID ) );
			SendTerminate();

			return null;
		}

		public string SendLogout( string kanyusyaNo = null ) {
			// Only a client seen as logged in sends LOGOUT; a reply clears isLoginComplete, and a
			// timeout terminates the worker.
			if( !isLoginComplete ) return null;

			lock( sync ) {
				response = null;
				slim.Reset();
				sw.WriteLine( "LOGOUT" + Environment.NewLine + kanyusyaNo );
				if( slim.Wait( 500 ) ) {
					slim.Reset();
					isLoginComplete = false;
					return response;
				}
			}
			AppUtil.Put( AppUtil.caution , string.Format( "TERMINATE [{0}]" , ID ) );
			SendTerminate();

			return null;
		}
		/// <summary>
		/// The Send methods from here on share one pattern under sync: clear response, reset slim,
		/// return null unless logged in, and write the command with any data on the next line. They
		/// return response if slim is set within their timeout, otherwise null.
		/// </summary>
		public string SendUpdated() {
			lock( sync ) {
				response = null;
				slim.Reset();
				if( !isLoginComplete ) return null;
				sw.WriteLine( "UPDATED" );
				if( slim.Wait( 25000 ) ) {
					slim.Reset();
					return response;
				}
			}
			return null;
		}

		public string SendJyoInfo() {
			lock( sync ) {
				response = null;
				slim.Reset();
				if( !isLoginComplete ) return null;
				sw.WriteLine( "JYOINFO" );
				if( slim.Wait( 3000 ) ) {
					slim.Reset();
					return response;
				}
			}
			return null;
		}

		/// <summary>
		/// callBack is set before the lock, so RACEINFO blocks arriving during the wait reach it.
		/// </summary>
		public string SendRaceInfos( Dictionary<JyoCode , レース> dicRaces , レース[] races , CallBack callBack ) {
			this.callBack = callBack;
			lock( sync ) {
				response = null;
				slim.Reset();
				if( !isLoginComplete ) {
					return null;
				}

				List<string> list = new List<string>();
				foreach( レース item in races ) {
					list.Add( item.開催場.ToString() );
					// Each race adds its venue, then its race number or 0: if dicRaces gives race
					// 5 for that venue, race 7 sends 7 and race 3 sends 0.
					list.Add( ( dicRaces[ item.開催場 ].レース番号 < item.レース番号 ? item.レース番号 : 0 ).ToString() );
				}

				sw.WriteLine( "RACEINFOS" + Environment.NewLine + string.Join( "," , list ) );
				if( slim.Wait( 3000 ) ) {
					this.callBack = null;
					slim.Reset();
					return response;
				}
			}
			this.callBack = null;
			return null;
		}
		public string SendGetReadyToVote( string candidate ) {
			lock( sync ) {
				response = null;
				slim.Reset();
				if( !isLoginComplete ) return null;
				sw.WriteLine( "GETREADYTOVOTE" + Environment.NewLine + candidate );
				if( slim.Wait( 5000 ) ) {
					slim.Reset();
					return response;
				}
			}
			return null;
		}
		public string SendBalanceReload() {
			lock( sync ) {
				response = null;
				slim.Reset();
				if( !isLoginComplete ) return null;
				sw.WriteLine( "BALANCERELOAD" );
				if( slim.Wait( 2000 ) ) {
					slim.Reset();
					return response;
				}
			}
			return null;
		}
		public string SendBalanceDisplay() {
			lock( sync ) {
				response = null;
				slim.Reset();
				if( !isLoginComplete ) return null;
				sw.WriteLine( "BALANCEDISPLAY" );
				if( slim.Wait( 500 ) ) {
					slim.Reset();
					return response;
				}
			}
			return null;
		}
		public string SendCarryOutToVote() {
			lock( sync ) {
				response = null;
				slim.Reset();
				if( !isLoginComplete ) return null;
				sw.WriteLine( "CARRYOUTTOVOTE" );
				if( slim.Wait( 20000 + 10000 ) ) {
					slim.Reset();
					return response;
				}
			}
			return null;
		}
		public string SendDiscardVoting() {
			lock( sync ) {
				response = null;
				slim.Reset();
				if( !isLoginComplete ) return null;
				sw.WriteLine( "DISCARDVOTING" );
				if( slim.Wait( 5000 ) ) {
					slim.Reset();
					return response;
				}
			}
			return null;
		}

		public string SendGotoHome( string home ) {
			lock( sync ) {
				response = null;
				slim.Reset();
				if( !isLoginComplete ) return null;
				sw.WriteLine( "GOTOHOME" + Environment.NewLine + home );
				if( slim.Wait( 20000 + 10000 ) ) {
					slim.Reset();
					return response;
				}
			}
			return null;
		}
		public string SendDeposit( int amount ) {
			lock( sync ) {
				response = null;
				slim.Reset();
				if( !isLoginComplete ) return null;
				sw.WriteLine( "DEPOSIT" + Environment.NewLine + amount );
				if( slim.Wait( 5000 ) ) {
					slim.Reset();
					return response;
				}
			}
			return null;
		}
	}

}
