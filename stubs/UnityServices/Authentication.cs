// Stand-in of Unity Gaming Services Authentication (Unity.Services.Authentication): a player signs in
// anonymously and gets a random id; no server is asked.
using System;
using System.Threading.Tasks;

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        Task SignInAnonymouslyAsync();
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new AnonymousSignIn();

        sealed class AnonymousSignIn : IAuthenticationService
        {
            public bool IsSignedIn => PlayerId != null;
            public string PlayerId { get; private set; }

            public Task SignInAnonymouslyAsync()
            {
                PlayerId = Guid.NewGuid().ToString("N");
                return Task.CompletedTask;
            }
        }
    }
}
