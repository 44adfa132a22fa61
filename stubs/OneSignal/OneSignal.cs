// Stand-in for OneSignal's push SDK, which the NuGet registry reachable here does not serve.
// It holds only the members FiyatPano calls, and keeps whether the push subscription is opted in;
// nothing is sent to any push service.
namespace OneSignalSDK.DotNet
{
    public static class OneSignal
    {
        public static OneSignalUser User { get; } = new OneSignalUser();
    }

    public class OneSignalUser
    {
        public PushSubscription PushSubscription { get; } = new PushSubscription();
    }

    public class PushSubscription
    {
        public bool OptedIn { get; private set; } = true;

        public void OptIn() => OptedIn = true;

        public void OptOut() => OptedIn = false;
    }
}
