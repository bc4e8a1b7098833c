/*
 * Starts the assembly containing Server as a child process over three anonymous pipes (commands,
 * terminate requests, replies), then checks an echo round trip and a two-step shutdown. ReadReply
 * skips LOG blocks so the assertions see only reply lines, and waitpid reaps the child to check
 * how it exited.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace boatrace.Tests
{
    public class WorkerTests
    {
        // Mono's Process.Start closes every inherited descriptor above 2, so the worker is spawned
        // the way Windows starts it: with the pipe handles open in the new process.
        [DllImport("libc", SetLastError = true)]
        static extern int posix_spawn(out int pid, string path, IntPtr fileActions, IntPtr attributes, string[] argv, string[] envp);

        /// <summary>
        /// With options 0 this blocks until the child exits and returns its pid.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        static extern int waitpid(int pid, out int status, int options);

        /// <summary>Reads the next reply line, passing the worker's LOG blocks.</summary>
        static string ReadReply(StreamReader reader)
        {
            string line;
            // A LOG line opens a block that is read through its closing "/LOG" line. The first
            // other line is returned, or null at end of stream.
            while ((line = reader.ReadLine()) == "LOG")
            {
                while (reader.ReadLine() != "/LOG") { }
            }
            return line;
        }

        [Fact]
        public void WorkerEchoesAndEndsOnTerminate()
        {
            using (var po = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable))
            using (var px = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable))
            using (var pi = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
            {
                // argv and envp both end in null because posix_spawn takes null-terminated arrays.
                string[] argv = { "mono", typeof(Server).Assembly.Location, po.GetClientHandleAsString(), px.GetClientHandleAsString(), pi.GetClientHandleAsString(), "7", null };
                var envp = Environment.GetEnvironmentVariables().Cast<DictionaryEntry>().Select(e => $"{e.Key}={e.Value}").Concat(new string[] { null }).ToArray();
                Assert.Equal(0, posix_spawn(out int pid, "/usr/bin/mono", IntPtr.Zero, IntPtr.Zero, argv, envp));
                // The child now holds the client ends, so the parent's copies are closed and only
                // the child keeps the pipes alive.
                po.DisposeLocalCopyOfClientHandle();
                px.DisposeLocalCopyOfClientHandle();
                pi.DisposeLocalCopyOfClientHandle();

                var commands = new StreamWriter(po) { AutoFlush = true };
                var terminate = new StreamWriter(px) { AutoFlush = true };
                var replies = new StreamReader(pi);

                commands.WriteLine("ECHO");
                commands.WriteLine("こんにちは 1-2-3");
                Assert.Equal("ECHO", ReadReply(replies));
                Assert.Equal("こんにちは 1-2-3", replies.ReadLine());
                Assert.Equal("/ECHO", replies.ReadLine());

                // The first TERMINATE is answered with PROCTREE, and only a second one gets
                // TERMINATE back.
                terminate.WriteLine("TERMINATE");
                Assert.Equal("PROCTREE", ReadReply(replies));
                terminate.WriteLine("TERMINATE");
                Assert.Equal("TERMINATE", ReadReply(replies));
                // A status of 0 means the child exited normally with code 0.
                Assert.Equal(pid, waitpid(pid, out int status, 0));
                Assert.Equal(0, status);
            }
        }
    }
}
