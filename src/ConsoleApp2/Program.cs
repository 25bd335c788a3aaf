/*
 * Runs the console chat client. It asks for "IP:Port" or "standart", connects, and sends the
 * nickname as the first UTF-16 message, which the server reads as the user name. It then starts a
 * background thread that prints incoming messages, while the main thread sends each typed line.
 * Every exit path ends in Disconnect, which terminates the whole process.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Text;

namespace Client
{
    class Program
    {
        static string username;
        static TcpClient client;
        static NetworkStream stream;

        static void Main(string[] args)
        {
            string serverIP = "";
            int serverPort = 0;
            client = new TcpClient();
            try
            {
                Console.WriteLine("Клиент  [by Ivan Petrov: chat.example] запущен");
                Console.WriteLine("Для подключения к серверу, введите  IP:Port (например, 127.0.0.1:12345)");
                Console.WriteLine("Для подключения к серверу? используя стандартный IP и Port - введите 'standart'");
                string serverIP_Port = Console.ReadLine();
                // Input without ':' leaves words with one element, so words[1] throws and the
                // catch below reports it before Disconnect.
                string[] words = serverIP_Port.Split(':');
                if (serverIP_Port == "standart")
                {
                    serverIP = "127.0.0.1";
                    serverPort = 12345;
                }
                else
                {
                    serverIP = words[0];
                    serverPort = Convert.ToInt32(words[1]);
                }
                Console.Write("Введите свой никнейм: ");
                username = Console.ReadLine();
                client.Connect(serverIP, serverPort); //подключение клиента
                stream = client.GetStream(); // получаем поток

                // Must be the first write, because the server takes its first read as the user
                // name; both sides use UTF-16.
                byte[] buffer = Encoding.Unicode.GetBytes(username);
                stream.Write(buffer, 0, buffer.Length);

                // запускаем новый поток для получения данных
                Thread receiveThread = new Thread(new ThreadStart(ReceiveMessage));
                receiveThread.Start(); //старт потока
                Console.WriteLine("Приветствуем тебя на сервере, {0}", username);
                Console.WriteLine("Используй '/help' для вызова подсказки");
                // Never returns normally; it leaves only by an exception, such as ReadLine
                // returning null at end of input, which GetBytes rejects.
                SendMessage();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                Disconnect();
            }

        }

        static void SendMessage()
        {
            Console.WriteLine("Введите сообщение: ");
            while (true)
            {
                Console.Write(">>>");
                string scanMessage = Console.ReadLine(); //считываем ввод пользователя
                byte[] buffer = Encoding.Unicode.GetBytes(scanMessage);
                stream.Write(buffer, 0, buffer.Length); //отправка сообщения серверу
            }
        }
        // получение сообщений
        static void ReceiveMessage()
        {
            // Same chunked read as the server's GetMessage.
            while (true)
            {
                try
                {
                    byte[] buffer = new byte[64]; // буфер для получаемых данных
                    StringBuilder builder = new StringBuilder();
                    int bytes = 0;
                    do
                    {
                        bytes = stream.Read(buffer, 0, buffer.Length);
                        builder.Append(Encoding.Unicode.GetString(buffer, 0, bytes));
                    }
                    while (stream.DataAvailable);
                    string message = builder.ToString();
                    // An empty read means the server closed the connection; Disconnect exits the
                    // process, so the next lines never run.
                    if (message == "") Disconnect();
                    Console.WriteLine(message);//вывод сообщения
                    Console.Write(">>> ");
                }
                catch
                {
                    Console.WriteLine("Подключение прервано!");
                    // Waits for Enter so the error stays visible before the process exits.
                    Console.ReadLine();
                    Disconnect();
                }
            }
        }

        static void Disconnect()
        {
            if (stream != null)
                stream.Close();//отключение потока
            if (client != null)
                client.Close();//отключение клиента
            // Exit ends both threads at once, so the finally in Main and the receive thread can
            // both route here safely.
            Environment.Exit(0); //завершение процесса
        }
    }
}
