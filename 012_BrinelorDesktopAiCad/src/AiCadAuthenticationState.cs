/*
 * Tracks whether the AI CAD session, read as a (state, token) pair from the supplied delegate,
 * needs the user to sign in again. A handler from Wrap snapshots the session before each request.
 * It then reports a 401 as a rejection, or a success on task-related paths as an acceptance.
 * Deferring callers report through CompleteAuthorizedResponse instead. Required is raised only
 * when a pair newly becomes rejected, and TryBeginRecovery lets one recovery start per rejected
 * state.
 */
namespace Brinelor.Desktop.AiCad;

internal sealed class AiCadAuthenticationState
{
    private readonly Func<(string, string)> current;
    private readonly object sync = new();
    /// <summary>
    /// The pair last answered with 401; only a later success for that same pair clears it.
    /// </summary>
    private (string State, string Token)? rejected;
    /// <summary>
    /// The pair for which TryBeginRecovery last returned true; it blocks further recovery starts
    /// for the same state value, whatever the token.
    /// </summary>
    private (string State, string Token)? recoveryStarted;

    public AiCadAuthenticationState(Func<(string, string)> current) => this.current = current;
    internal event Action? Required;

    internal bool TryBeginRecovery()
    {
        var session = current();
        lock (sync)
        {
            // Recovery can start only when the current pair is the rejected one, and only once per
            // state: a second call with the same state returns false until Accept clears
            // recoveryStarted.
            if (rejected != session || recoveryStarted is (var state, _) && state == session.Item1) return false;
            recoveryStarted = session;
            return true;
        }
    }

    private void Accept((string State, string Token) session)
    {
        lock (sync)
        {
            var now = current();
            // Outcomes for a pair that is no longer current are ignored, so a late response cannot
            // clear the markers of a newer login.
            if (now.Item1 != session.State || now.Item2 != session.Token) return;
            if (recoveryStarted is (var state, var token) && state == session.State)
            {
                // A success with the very pair that recovery started from leaves both markers
                // untouched, so that token cannot cancel the recovery.
                if (token == session.Token) return;
            }
            recoveryStarted = null;
            if (rejected is (var rejectedState, var rejectedToken) && rejectedState == session.State && rejectedToken == session.Token)
                rejected = null;
        }
    }

    internal bool IsRequired
    {
        get
        {
            var session = current();
            // A guest state, a blank token or a current pair equal to the rejected one all count
            // as needing sign-in.
            lock (sync) return session.Item1 == "guest" || string.IsNullOrWhiteSpace(session.Item2) || rejected == session;
        }
    }

    internal HttpMessageHandler Wrap(HttpMessageHandler inner, bool deferUnauthorized = false) =>
        new AuthenticationHandler(this, inner, deferUnauthorized);

    /// <summary>
    /// Deferring callers report the outcome here; status codes other than 401 and success change
    /// nothing.
    /// </summary>
    internal void CompleteAuthorizedResponse(HttpResponseMessage response, (string State, string Token) attempted)
    {
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) Reject(attempted);
        else if (response.IsSuccessStatusCode) Accept(attempted);
    }

    private (string State, string Token) Snapshot() => current();

    private void Reject((string State, string Token) session)
    {
        lock (sync)
        {
            var now = current();
            if (now.Item1 != session.State || now.Item2 != session.Token || rejected == session) return;
            rejected = session;
        }
        // Raised outside the lock, so subscribers run without holding sync; the early return above
        // keeps repeated 401s for one pair from raising it again.
        Required?.Invoke();
    }

    private sealed class AuthenticationHandler : DelegatingHandler
    {
        private readonly AiCadAuthenticationState state;
        private readonly bool deferUnauthorized;
        public AuthenticationHandler(AiCadAuthenticationState state, HttpMessageHandler inner, bool deferUnauthorized)
            : base(inner)
        { this.state = state; this.deferUnauthorized = deferUnauthorized; }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Taken before sending, so the outcome is matched to the session the request was built
            // under.
            var attempted = state.Snapshot();
            var requested = request.Headers.Authorization;
            var requestedToken = requested is { Scheme: "Bearer" } ? requested.Parameter : null;
            var response = await base.SendAsync(request, token).ConfigureAwait(false);
            // Only requests whose Bearer header carries the snapshot's token count, so a request
            // with another token or none changes nothing. A success counts only for URIs with a
            // listed segment: /api/tasks/42 trims to "tasks" and matches.
            if (!deferUnauthorized && response.StatusCode == System.Net.HttpStatusCode.Unauthorized && requestedToken == attempted.Token)
                state.Reject(attempted);
            else if (response.IsSuccessStatusCode && requestedToken == attempted.Token && request.RequestUri is { } requestUri &&
                    requestUri.Segments.Any(segment => segment.Trim('/') is "tasks" or "projects" or "sessions" or
                        "commands" or "jobs" or "interactions" or "uploads"))
                state.Accept(attempted);
            return response;
        }
    }
}
