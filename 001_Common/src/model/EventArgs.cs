namespace Common.model
{
    public class EventArgs<T> : System.EventArgs
    {
        /// <summary>
        /// The private setter means handlers can read the value but not replace it.
        /// </summary>
        public T Value { get; private set; }

        public EventArgs(T value)
        {
            Value = value;
        }
    }
}
