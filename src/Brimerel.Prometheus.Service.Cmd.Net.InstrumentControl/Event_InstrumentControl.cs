namespace Brimerel.Prometheus.Service.Cmd.Net.InstrumentControl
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
    internal delegate void ControlDataEventHandler(object sender, ControlDataEventArgs e);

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
    internal delegate void ControlExecuteContextItemEventHandler(object sender, ControlExecuteContextItemEventArgs e);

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
    internal delegate void ControlInitEventHandler(object sender, ControlInitEventArgs e);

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
    internal delegate void ControlRequestContextMenuEventHandler(object sender, ControlRequestContextMenuEventArgs e);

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
    internal delegate void ControlShowContextMenuEventHandler(object sender, ControlShowContextMenuEventArgs e);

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
    internal delegate void ControlStructureEventHandler(object sender, ControlStructureEventArgs e);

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
    internal delegate void ControlSubscribeEventHandler(object sender, ControlSubscribeEventArgs e);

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
    internal delegate void ControlUnsubscribeEventHandler(object sender, ControlUnsubscribeEventArgs e);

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
    internal delegate void ControlViewEventHandler(object sender, ControlViewEventArgs e);
}
