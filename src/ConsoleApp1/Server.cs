/*
 * Runs one chat connection on the server side. StartStopClient reads the first incoming message as
 * the user's name, announces them online through Program.BroadcastMessage, then loops reading
 * messages and passing each to ParseCommand. ParseCommand handles lines starting with '/' as
 * commands and relays everything else with the sender's name. When a read or parse throws, the
 * loop announces the user offline. The finally block then calls Program.RemoveConnection and
 * Close.
 */
using Client;
using System;
using System.Net.Sockets;
using System.Text;

namespace Server
{
    public class ClientInfo
    {
        TcpClient client;

        internal string Id { get; private set; }
        internal NetworkStream Stream { get; private set; }
        /// <summary>
        /// Holds whatever the client sent first, unchecked, so it can be empty or repeat another
        /// user's name.
        /// </summary>
        internal string userName { get; private set; }
        public ClientInfo(TcpClient tcpClient, string id)
        {
            client = tcpClient;
            Id = id;
        }

        public void StartStopClient()
        {
            try
            {
                string AuthorizationDate = DateTime.Now.ToString("dd MMMM yyyy | HH:mm:ss");
                // Stream is assigned here, so it stays null if the try fails before this line;
                // Close checks for that.
                Stream = client.GetStream();
                // получаем имя пользователя
                userName = GetMessage();
                // Broadcast with this client's Id so the announcement is tagged with its own
                // connection.
                string message = string.Format("({0}) - [Online] [{1}]", userName, AuthorizationDate);
                Program.BroadcastMessage(message, Id);
                Console.WriteLine(message);


                // в бесконечном цикле получаем сообщения от клиента
                while (true)
                {
                    try
                    {
                        // When the peer closes, Read returns 0 and GetMessage returns an empty
                        // string; ParseCommand then throws on message[0], and the catch below
                        // treats that as going offline.
                        string messageHandle = GetMessage();
                        ParseCommand(messageHandle);
                    }
                    catch
                    {
                        string OfflineDate = DateTime.Now.ToString("dd MMMM yyyy | HH:mm:ss");
                        message = String.Format("({0}) [Offline] [{1}]", userName, OfflineDate);
                        Console.WriteLine(message);
                        Program.BroadcastMessage(message, Id);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Blocks this thread until Enter is pressed on the server console, so removal and
                // Close in finally wait for it.
                Console.ReadLine();
            }
            finally
            {
                // Runs on every exit path, so the connection is removed even after a normal
                // offline break.
                Program.RemoveConnection(Id);
                Close();
            }
        }
        /// <summary>
        /// Echoes every message to the server console, then dispatches on the first word; all
        /// replies to the sender go through the three-argument BroadcastMessage with Id as the last
        /// argument.
        /// </summary>
        private void ParseCommand(string message)
        {
            string Message = string.Format("[{0}] : {1}", userName, message);
            Console.WriteLine(Message);
            // An empty message throws here, outside the inner try, and reaches the caller's catch.
            if (message[0] == '/')
            {
                try
                {
                    // The appended space guarantees IndexOf finds a separator: "/list" becomes
                    // "/list " so type is "/list" and message is "".
                    message += " ";
                    int index = message.IndexOf(' ');
                    string type = message.Substring(0, index);
                    message = message.Substring(index + 1);
                    switch (type)
                    {
                        case "/ls":
                            index = message.IndexOf(' ');
                            // Example: "/ls bob hi" leaves "bob hi " here, giving Login "bob" and
                            // text "hi "; plain "/ls" leaves "", so index is -1 and the hint is
                            // sent.
                            if (index != -1)//Если сообщения много
                            {
                                string Login = message.Substring(0, index);
                                try
                                {
                                    if (Program.CheckLogin(Login))//Проверка на существование отправителя
                                    {
                                        message = message.Substring(index + 1);
                                        // "/ls bob" leaves "bob ", so the text after the name is
                                        // "" and the empty-message warning is sent instead.
                                        if (message != "")
                                            Program.BroadcastMessageLog($"[{userName}] [ЛС]: {message}", Id, Login);
                                        else Program.BroadcastMessage("[Предупреждение]: Сообщение пусто, используйте: /ls [Никнейм] [Сообщение]", Id, Id);
                                    }
                                    else
                                        Program.BroadcastMessage($"Пользователь: [{Login}] не найден!", Id, Id);
                                }
                                catch
                                {
                                    Program.BroadcastMessage("[Ошибка]: используйте: /ls [Никнейм] [Сообщение]", Id, Id);
                                }
                            }
                            else
                            {
                                Program.BroadcastMessage("[Подсказка]: Используйте /ls [Никнейм] [Сообщение]", Id, Id);
                            }
                            break;
                        case "/list":

                            byte[] buffer = Encoding.Unicode.GetBytes(Program.ListConnected());
                            // Written straight to this client's stream in UTF-16, without going
                            // through BroadcastMessage.
                            Stream.Write(buffer, 0, buffer.Length);//Отправка клиенту, отправку осуществляет сам клиент

                            break;

                        case "/help":
                            string Help = "\n*********Используйте '/help' для вызова подсказки*********\n" +
                                "Команды чата:\n" +
                                "/list                     - Получить список всех пользователей\n" +
                                "/ls {Никнейм} {Сообщение} - Отправить личное сообщение пользователю\n" +
                                "{Сообщение}                 - Отправить сообщение всем пользователям\n";
                            Program.BroadcastMessage(Help, Id, Id);

                            break;
                        // Any other word starting with '/' lands here, including "/" on its own.
                        default:
                            Program.BroadcastMessage("Команда не найдена, используйте '/help' для вызова подсказки\n ", Id, Id);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            else
            {
                // Plain text gets the same "[name] : text" format printed to the console above.
                Program.BroadcastMessage(string.Format("[{0}] : {1}", userName, message), Id);
            }
        }

        // чтение входящего сообщения и преобразование в строку
        string GetMessage()
        {
            // Reads 64-byte chunks until no more bytes are waiting; there is no length prefix, so
            // one result can hold several sends or part of one.
            byte[] data = new byte[64]; // буфер для получаемых данных
            StringBuilder builder = new StringBuilder();
            int bytes = 0;

            do
            {
                bytes = Stream.Read(data, 0, data.Length);
                builder.Append(Encoding.Unicode.GetString(data, 0, bytes));
            }
            while (Stream.DataAvailable);

            return builder.ToString();
        }
        /// <summary>
        /// Safe to call twice or before the stream exists because of the null checks.
        /// </summary>
        protected internal void Close()
        {
            if (Stream != null)
                Stream.Close();
            if (client != null)
                client.Close();
        }
    }
}
