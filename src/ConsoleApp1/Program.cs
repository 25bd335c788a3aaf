/*
 * Runs a TCP chat server on port 12345. Main accepts connections forever, wraps each one in a
 * ClientInfo whose Id is a fresh GUID string, adds it to the shared clients list and starts a
 * dedicated thread on its StartStopClient. Every internal static helper below takes the lock on
 * that same list, so sends, login checks, listing and removal coming from different client threads
 * never see the list half-changed. Outgoing text is encoded with Encoding.Unicode (UTF-16), so
 * peers must decode it the same way.
 */
using Server;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Client
{
    class Program
    {
        static List<ClientInfo> clients = new List<ClientInfo>(); // все подключения, общий список потоков клиентов

        static void Main(string[] args)
        {
            try
            {
                // IPAddress.Any listens on every local interface; the port is the one the tests
                // connect to.
                TcpListener listener = new TcpListener(IPAddress.Any, 12345);
                listener.Start();
                Console.WriteLine("Сервер запущен. Ожидание подключений...");
                while (true)
                {
                    TcpClient tcpClient = listener.AcceptTcpClient();
                    ClientInfo clientInfo = new ClientInfo(tcpClient, Guid.NewGuid().ToString());
                    // The client is added before its thread starts, so broadcasts can reach it
                    // from the moment it begins running.
                    lock (clients)
                        clients.Add(clientInfo);
                    // для каждого клиента свой поток
                    Thread clientThread = new Thread(new ThreadStart(clientInfo.StartStopClient));
                    clientThread.Start();
                }
            }
            catch (Exception ex)
            {
                // Any exception from Start or AcceptTcpClient ends the accept loop, and Main
                // returns after printing the message; client threads already started are
                // foreground threads and keep running.
                Console.WriteLine(ex.Message);
            }
        }

        // отправка сообщения всем, кроме отправителя
        internal static void BroadcastMessage(string message, string id)
        {
            Send(message, c => c.Id != id);
        }

        // ответ одному клиенту с Id = to
        internal static void BroadcastMessage(string message, string id, string to)
        {
            Send(message, c => c.Id == to);
        }

        // личное сообщение пользователю с никнеймом login
        internal static void BroadcastMessageLog(string message, string id, string login)
        {
            Send(message, c => c.userName == login);
        }

        /// <summary>
        /// Encodes the message once and writes the same buffer to every client the predicate
        /// accepts, with the list locked, so no client can be added or removed mid-send.
        /// </summary>
        static void Send(string message, Func<ClientInfo, bool> recipient)
        {
            byte[] buffer = Encoding.Unicode.GetBytes(message);
            lock (clients)
                foreach (ClientInfo c in clients)
                    if (recipient(c))
                        try
                        {
                            c.Stream.Write(buffer, 0, buffer.Length);
                        }
                        catch // клиент уже отключился: его поток сам удалит подключение, отправитель не должен из-за этого выпасть
                        {
                        }
        }

        /// <summary>
        /// True if any connected client already has this userName; the string comparison is ordinal
        /// and case-sensitive.
        /// </summary>
        internal static bool CheckLogin(string login)
        {
            lock (clients)
                return clients.Exists(c => c.userName == login);
        }

        /// <summary>
        /// For users A and B this returns the header, then "A\nB\n"; a client whose userName is
        /// still null shows as an empty line.
        /// </summary>
        internal static string ListConnected()
        {
            lock (clients)
                return "Пользователи в сети:\n" + string.Join("\n", clients.ConvertAll(c => c.userName)) + "\n";
        }

        /// <summary>
        /// Removes every entry with this Id; an unknown Id removes nothing.
        /// </summary>
        internal static void RemoveConnection(string id)
        {
            lock (clients)
                clients.RemoveAll(c => c.Id == id);
        }
    }
}
