namespace Brimerel.Prometheus.Service.Cmd.Net.Urgent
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
    internal delegate void UrgentRebootEventHandler(object sender, UrgentRebootEventArgs e);
}
