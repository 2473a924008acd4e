// Stand-in of Unity Gaming Services Core (Unity.Services.Core): initializing the services only records that it
// was done, and with which profile.
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public class InitializationOptions
    {
        internal string Profile;

        public InitializationOptions SetProfile(string profile)
        {
            Profile = profile;
            return this;
        }
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        public static Task InitializeAsync(InitializationOptions options = null)
        {
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}
