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
    internal delegate void DataAnalogTracesEventHandler(object sender, DataAnalogTracesEventArgs e);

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
    internal delegate void DataContentEventHandler(object sender, DataContentEventArgs e);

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
    internal delegate void DataEndEventHandler(object sender, DataEndEventArgs e);
}
