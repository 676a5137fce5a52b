using System;
using System.Collections;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using Common.model;

namespace Common.com485
{
    /// <summary>
    /// A Modbus reader that also serves a remote support server's Modbus requests over a
    /// websocket. Each binary message is one request, [unit][function][data] (an RTU frame
    /// without CRC), and gets one answer in the same form; a failed request is answered
    /// [unit][function | 0x80][exception code].
    /// </summary>
    public class WebSocketModbusSlave : ModbusReader
    {
        private static ClientWebSocket s_openSocket;

        private readonly int m_password;
        private ClientWebSocket m_socket;

        public WebSocketModbusSlave(String com, Int32 baudRate, SensorModel model, UInt16 addr,
            Hashtable fieldMap, Hashtable logicalMap, int password)
            : base(com, baudRate, model, addr, fieldMap, logicalMap)
        {
            m_password = password;
        }

        /// <summary>
        /// True while a slave's link to the remote support server is open.
        /// </summary>
        public static bool isConnectedToRemote()
        {
            ClientWebSocket socket = s_openSocket;
            return socket != null && socket.State == WebSocketState.Open;
        }

        /// <summary>
        /// Opens the link to the remote support server and serves it on its own thread, while
        /// this one connects to the sensor as ModbusReader does. Without the link the sensor is
        /// still connected.
        /// </summary>
        public override void connect()
        {
            m_socket = new ClientWebSocket();
            Thread serveThread = new Thread(serve);
            serveThread.IsBackground = true;
            serveThread.Start(m_socket);
            base.connect();
        }

        public override void close()
        {
            ClientWebSocket socket = m_socket;
            if (socket != null)
            {
                try
                {
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                socket.Dispose();
            }
            base.close();
        }

        private void serve(object state)
        {
            ClientWebSocket socket = (ClientWebSocket)state;
            byte[] buffer = new byte[512];
            try
            {
                Uri server = new Uri(UserSettings.Default.remoteServer + "?password=" + m_password);
                socket.ConnectAsync(server, CancellationToken.None).Wait();
                s_openSocket = socket;
                while (socket.State == WebSocketState.Open)
                {
                    MemoryStream message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    byte[] answer = answerRequest(message.ToArray());
                    socket.SendAsync(new ArraySegment<byte>(answer), WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Remote support link closed or not reached: " + e.Message);
            }
        }

        /// <summary>
        /// Runs one request on the sensor through the reader's own read and write methods, so it
        /// shares the port's lock with the program's requests.
        /// </summary>
        private byte[] answerRequest(byte[] request)
        {
            byte unit = request[0];
            byte function = request[1];
            try
            {
                switch (function)
                {
                    case 3:
                    case 4:
                        ushort count = word(request, 4);
                        UInt16[] registers = function == 3 ?
                            ReadHoldingRegisters(unit, word(request, 2), count) :
                            ReadInputRegisters(unit, word(request, 2), count);
                        byte[] answer = new byte[3 + count * 2];
                        answer[0] = unit;
                        answer[1] = function;
                        answer[2] = (byte)(count * 2);
                        for (int i = 0; i < count; i++)
                        {
                            answer[3 + i * 2] = (byte)(registers[i] >> 8);
                            answer[4 + i * 2] = (byte)registers[i];
                        }
                        return answer;
                    case 6:
                        WriteSingleRegister(unit, word(request, 2), word(request, 4));
                        return request;
                    case 16:
                        UInt16[] values = new UInt16[word(request, 4)];
                        for (int i = 0; i < values.Length; i++)
                        {
                            values[i] = word(request, 7 + i * 2);
                        }
                        WriteMultipleRegisters(unit, word(request, 2), values);
                        return new byte[] { unit, function, request[2], request[3], request[4], request[5] };
                    default:
                        return new byte[] { unit, (byte)(function | 0x80), 1 };
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Remote request failed: " + e.Message);
                return new byte[] { unit, (byte)(function | 0x80), 4 };
            }
        }

        private static ushort word(byte[] bytes, int offset)
        {
            return (ushort)((bytes[offset] << 8) | bytes[offset + 1]);
        }
    }
}
