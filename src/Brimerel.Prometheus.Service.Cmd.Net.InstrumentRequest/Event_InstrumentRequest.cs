namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentRequest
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
    internal delegate void RequestConvertEventHandler(object sender, RequestConvertEventArgs e);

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
    internal delegate void RequestInfoDoneEventHandler(object sender, RequestInfoDoneEventArgs e);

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
    internal delegate void RequestInfoEventHandler(object sender, RequestInfoEventArgs e);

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
    internal delegate void RequestInitEventHandler(object sender, RequestInitEventArgs e);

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
    internal delegate void RequestReadDoneEventHandler(object sender, RequestReadDoneEventArgs e);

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
    internal delegate void RequestReadEventHandler(object sender, RequestReadEventArgs e);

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
    internal delegate void RequestReplyEventHandler(object sender, RequestReplyEventArgs e);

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
    internal delegate void RequestWriteEventHandler(object sender, RequestWriteEventArgs e);
}
