using System.Collections;
using Common.model;

namespace Common.controller
{
    public delegate void ChangedEventHandler(object sender, EventArgs<Hashtable> e);

    public delegate void WriteEventHandler(object sender, EventArgs<Hashtable> e);

    public delegate void EdiEyeEventHandler(object sender, EventArgs<int> e);
}
