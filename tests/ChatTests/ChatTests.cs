/*
 * xUnit tests that run the chat server inside the test process and talk to it over TCP the way
 * real clients do. The static constructor starts the server once on a background thread, and each
 * test connects User objects that send their nickname first and then read UTF-16 text until
 * expected substrings appear. Join connects users one at a time, and every earlier user waits for
 * the newcomer's Online announcement, so anything sent afterwards is ordered after all joins.
 * Because the server is shared by all tests, every test uses its own distinct nicknames. Dispose
 * closes each user, and two tests also launch the separate client program as a process.
 */
using Server;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ChatTests
{
    // Сервер запускается один раз, через его Main; тесты говорят с ним по TCP, как клиент
    public class ChatTests : IDisposable
    {
        static ChatTests()
        {
            // Invokes the entry point of the assembly that defines ClientInfo with an empty args
            // array; Main never returns, so the thread is marked background so it cannot keep the
            // test run alive.
            Thread server = new Thread(() => typeof(ClientInfo).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            server.IsBackground = true;
            server.Start();
        }

        /// <summary>
        /// Users opened by this test instance; xUnit creates a new instance for each test, so the
        /// list starts empty and Dispose closes only these.
        /// </summary>
        List<User> users = new List<User>();

        // подключает пользователей по очереди; каждый вошедший ждёт [Online] следующего
        User[] Join(params string[] nicks)
        {
            foreach (string nick in nicks)
            {
                User user = new User(nick);
                // For Join("A","B"), A blocks until it reads B's Online line; the newcomer itself
                // never waits for its own announcement.
                foreach (User before in users)
                    before.Until($"({nick}) - [Online] [");
                users.Add(user);
            }
            return users.ToArray();
        }

        public void Dispose()
        {
            foreach (User user in users)
                user.Close();
        }

        class User
        {
            TcpClient client;
            NetworkStream stream;
            StreamReader reader;

            public User(string nick)
            {
                // Makes up to 51 attempts, 100 ms apart, while the server thread may still be
                // starting; on the 51st failure the when filter lets the SocketException
                // propagate.
                for (int i = 0; client == null; i++)
                {
                    try { client = new TcpClient("127.0.0.1", 12345); }
                    catch (SocketException) when (i < 50) { Thread.Sleep(100); } // сервер ещё не слушает
                }
                client.ReceiveTimeout = 5000; // каждое чтение ждёт не дольше 5 секунд
                stream = client.GetStream();
                // Uses the same Encoding.Unicode as the server so characters decode correctly.
                reader = new StreamReader(stream, Encoding.Unicode);
                // The nickname is sent first, before any chat text or command.
                Send(nick);
            }

            public void Send(string text)
            {
                stream.Write(Encoding.Unicode.GetBytes(text));
            }

            // читает, пока не придут все ожидаемые строки; возвращает всё прочитанное
            public string Until(params string[] expected)
            {
                StringBuilder text = new StringBuilder();
                char[] buffer = new char[1024];
                // Every expected substring is checked against everything read so far, so a match
                // split across two reads still counts; a read that exceeds ReceiveTimeout throws
                // IOException and fails the test.
                while (!expected.All(e => text.ToString().Contains(e)))
                {
                    int count = reader.Read(buffer, 0, buffer.Length);
                    // Zero characters means the server closed the connection; the exception
                    // carries whatever text had already arrived.
                    if (count == 0)
                        throw new IOException("Соединение закрыто, получено: " + text);
                    text.Append(buffer, 0, count);
                }
                return text.ToString();
            }

            public void Close()
            {
                client.Close();
            }
        }

        [Fact]
        public void JoiningIsAnnouncedToOthers()
        {
            User bob = Join("JoinBob")[0];
            // Added directly instead of through Join, so bob's read of the announcement happens
            // inside the assertion below.
            users.Add(new User("JoinAnn"));
            // Expects the timestamp to be two digits, some text, a four-digit year, a bar, then
            // hh:mm:ss.
            Assert.Matches(@"\(JoinAnn\) - \[Online\] \[\d\d .+ \d{4} \| \d\d:\d\d:\d\d\]", bob.Until("(JoinAnn) - [Online] ["));
        }

        [Fact]
        public void PlainMessageReachesOthersButNotSender()
        {
            User[] u = Join("MsgBob", "MsgAnn");
            u[1].Send("hello");
            u[0].Until("[MsgAnn] : hello");
            u[1].Send("/list");
            // The /list reply marks the end of the read; the assertion checks that the sender
            // never received its own "hello" back.
            Assert.DoesNotContain("hello", u[1].Until("MsgBob"));
        }

        [Fact]
        public void PrivateMessageReachesOnlyNamedUser()
        {
            User[] u = Join("LsBob", "LsCid", "LsAnn");
            User ann = u[2];
            // Covers a delivered private message, an unknown nickname, an empty body and a bare
            // /ls; the last three replies go to ann herself.
            ann.Send("/ls LsBob secret");
            u[0].Until("[LsAnn] [ЛС]: secret");
            ann.Send("/ls Zed secret");
            ann.Until("Пользователь: [Zed] не найден!");
            ann.Send("/ls LsBob");
            ann.Until("[Предупреждение]: Сообщение пусто");
            ann.Send("/ls");
            Assert.DoesNotContain("secret", ann.Until("[Подсказка]: Используйте /ls"));
            ann.Send("end");
            // Any private text sent to LsCid would have arrived before this broadcast on the same
            // stream, so its absence shows only LsBob received the secret.
            Assert.DoesNotContain("[ЛС]", u[1].Until("[LsAnn] : end"));
        }

        [Fact]
        public void ListNamesEveryoneConnected()
        {
            User[] u = Join("ListBob", "ListAnn");
            u[1].Send("/list");
            // Until waits for both names, in either order.
            u[1].Until("ListBob", "ListAnn");
        }

        [Fact]
        public void HelpAndUnknownCommandAnswerTheAsker()
        {
            User[] u = Join("HelpBob", "HelpAnn");
            u[1].Send("/help");
            u[1].Until("/ls {Никнейм} {Сообщение} - Отправить личное сообщение пользователю");
            u[1].Send("/who");
            // /who is not a known command, so the fallback reply is expected.
            u[1].Until("Команда не найдена, используйте '/help'");
        }

        [Fact]
        public void LeavingIsAnnouncedAndRemovedFromList()
        {
            User[] u = Join("LeaveAnn", "LeaveBob");
            u[1].Close();
            u[0].Until("(LeaveBob) [Offline] [");
            Thread.Sleep(200); // сервер убирает подключение сразу после рассылки [Offline]
            u[0].Send("/list");
            // LeaveAnn's own name marks the end of the /list reply that was read.
            Assert.DoesNotContain("LeaveBob", u[0].Until("LeaveAnn"));
        }

        [Fact]
        public void ClientProgramSendsTypedLines()
        {
            User dan = Join("CliDan")[0];
            using Process client = StartClient();
            try
            {
                // The first two input lines are "standart" and the nickname; dan's reads then
                // confirm the client joined and relayed the typed line as a chat message.
                client.StandardInput.WriteLine("standart");
                client.StandardInput.WriteLine("CliCarl");
                dan.Until("(CliCarl) - [Online] [");
                client.StandardInput.WriteLine("hi from client");
                dan.Until("[CliCarl] : hi from client");
            }
            finally
            {
                // Kill runs even if an Until throws; the using declaration then disposes the
                // Process handle.
                client.Kill();
            }
        }

        [Fact]
        public void ClientProgramExitsOnAddressWithoutPort()
        {
            using Process client = StartClient();
            client.StandardInput.WriteLine("127.0.0.1");
            // Waits up to 10 seconds for the process to exit, then expects the
            // IndexOutOfRangeException message in its output.
            Assert.True(client.WaitForExit(10000));
            Assert.Contains("Index was outside the bounds of the array.", client.StandardOutput.ReadToEnd());
        }

        static Process StartClient()
        {
            // Runs ConsoleApp2.dll from the test output directory with dotnet; both standard
            // streams are redirected so tests can type lines and read the output.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ConsoleApp2.dll"));
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            return Process.Start(start);
        }
    }
}
