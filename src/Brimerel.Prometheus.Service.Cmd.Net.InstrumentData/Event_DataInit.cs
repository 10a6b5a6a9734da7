namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentData
{
    //
    // Summary:
    //     Represents the method that handles the events.
    //
    // Parameters:
    //   sender:
    //     The source of the event.
    //
    //   e:
    //     The event data.
    internal delegate void DataInitEventHandler(object sender, DataInitEventArgs e);

    //
    // Summary:
    //     Represents the method that handles the events.
    //
    // Parameters:
    //   sender:
    //     The source of the event.
    //
    //   e:
    //     The event data.
    internal delegate void DataReplyEventHandler(object sender, DataReplyEventArgs e);

    //
    // Summary:
    //     Represents the method that handles the events.
    //
    // Parameters:
    //   sender:
    //     The source of the event.
    //
    //   e:
    //     The event data.
    internal delegate void DataStartEventHandler(object sender, DataStartEventArgs e);
}
