using System.Collections;

namespace Norberio.DevComm
{
    /// <summary>
    /// Unbounded FIFO of outgoing commands; Get on an empty queue throws InvalidOperationException,
    /// so check Count first.
    /// </summary>
    public class MsgQueue
    {
        private Queue _queue = new Queue();

        public MsgQueue() { }

        /// <summary>
        /// il messaggio viene accodato (nella prima posizione libera), occhio che non essendo limitato
        /// potrebbe "esplodere" se Dequeue non è regolare
        /// </summary>
        /// <param name="cmd"></param>
        public void Put(object cmd)
        {
            _queue.Enqueue(cmd);
        }

        /// <summary>
        /// estrae il messaggio dalla coda (FIFO)
        /// </summary>
        /// <returns>il messaggio (oggetto generico)</returns>
        public object Get()
        {
            return _queue.Dequeue();
        }

        /// <summary>
        /// Drops every pending command without sending it.
        /// </summary>
        public void Flush()
        {
            _queue.Clear();
        }

        public int Count
        {
            get { return _queue.Count; }
        }
    }
}
