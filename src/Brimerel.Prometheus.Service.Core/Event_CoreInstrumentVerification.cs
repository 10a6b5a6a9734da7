namespace Brimerel.Prometheus.Service.Core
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
    internal delegate void CoreInstrumentVerificationEventHandler(object sender, CoreInstrumentVerificationEventArgs e);
}
