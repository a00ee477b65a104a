// Stand-in for Braroro.Elvovia.TC.Libs.Messaging: the broker is standard input and output, one line
// "QUEUE JSON" a message.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.Serialization;
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Libs.Messaging
{
    public class MessageReceivedEventArgs(object message) : EventArgs
    {
        public object Message { get; } = message;
    }

    public interface IMessageBroker
    {
        event EventHandler<MessageReceivedEventArgs> MessageReceived;

        void Subscribe(IEnumerable<string> queues);

        bool Send(string[] queues, object message);
    }

    public class ConsoleMessageBroker : IMessageBroker
    {
        #region fields

        private readonly IJsonSerializer jsonSerializer;
        private readonly HashSet<string> queues = new HashSet<string>();

        #endregion

        #region constructors

        public ConsoleMessageBroker(IJsonSerializer jsonSerializer)
        {
            this.jsonSerializer = jsonSerializer;
        }

        #endregion

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        // Raises each line of standard input that names a subscribed queue, read back to its type.
        public void Subscribe(IEnumerable<string> queues)
        {
            this.queues.UnionWith(queues);
            Task.Run(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var parts = line.Split(' ', 2);
                    if (parts.Length < 2 || !this.queues.Contains(parts[0]))
                        continue;
                    MessageReceived?.Invoke(this, new MessageReceivedEventArgs(JsonConvert.DeserializeObject(parts[1], NewtonsoftJsonSerializer.Settings)));
                }
            });
        }

        public bool Send(string[] queues, object message)
        {
            var json = jsonSerializer.Serialize(message);
            foreach (var queue in queues)
                Console.WriteLine($"{queue} {json}");
            return true;
        }
    }
}
