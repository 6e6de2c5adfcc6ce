// Stand-in for the maker's account service (namespace Eltador.Accounts.Services): the Chaos account sign-in. Plain: starts signed out; LoginAsync signs in as the configured identity, LogoutAsync signs out; both raise the events. No password or network check.
using Eltador.UserAccounts;

namespace Eltador.Accounts.Services;

/// <summary>
/// State of the account sign-in. The signed-in state goes by several names in the callers
/// (Authenticated, LoggedIn, SignedIn, Success, PlatformConnected): they are one value.
/// </summary>
public enum AccountState
{
    Uninitialized,
    Anonymous,
    Authenticating,
    Authenticated,
    LoggedIn = Authenticated,
    SignedIn = Authenticated,
    Success = Authenticated,
    PlatformConnected = Authenticated,
}

/// <summary>The signed-in account.</summary>
public sealed class ChaosAccount
{
    public string Id { get; init; } = string.Empty;
    public string FirstName { get; init; } = string.Empty;
    public string LastName { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
}

public sealed class AccountStateChangedEventArgs : EventArgs
{
    public AccountStateChangedEventArgs(AccountState oldState, AccountState newState)
    {
        OldState = oldState;
        NewState = newState;
    }

    public AccountState OldState { get; }
    public AccountState NewState { get; }
}

public sealed class AccountChangedEventArgs : EventArgs
{
    public AccountChangedEventArgs(ChaosAccount? account) => Account = account;
    public ChaosAccount? Account { get; }
}

public interface IChaosAccountManager
{
    event EventHandler<AccountStateChangedEventArgs>? StateChanged;
    event EventHandler<AccountChangedEventArgs>? AccountChanged;
    AccountState State { get; }
    ChaosAccount? Account { get; }
    Task EnsureInitializedAsync();
    Task LoginAsync(CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);
    /// <summary>Completes when <see cref="State"/> is <paramref name="state"/> (at once if it already is).</summary>
    Task WaitForStateAsync(AccountState state, CancellationToken cancellationToken = default);
}

public sealed class ChaosAccountManager : IChaosAccountManager
{
    private readonly SignInIdentity _identity;
    private readonly object _lock = new();
    private readonly List<(AccountState State, TaskCompletionSource Completion)> _waiters = new();
    private AccountState _state = AccountState.Uninitialized;
    private ChaosAccount? _account;

    public ChaosAccountManager(SignInIdentity identity) => _identity = identity;

    public event EventHandler<AccountStateChangedEventArgs>? StateChanged;
    public event EventHandler<AccountChangedEventArgs>? AccountChanged;

    public AccountState State
    {
        get { lock (_lock) return _state; }
    }

    public ChaosAccount? Account
    {
        get { lock (_lock) return _account; }
    }

    public Task EnsureInitializedAsync()
    {
        if (State == AccountState.Uninitialized)
            SetState(AccountState.Anonymous, null, false);
        return Task.CompletedTask;
    }

    public async Task LoginAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync().ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var account = new ChaosAccount { Id = _identity.Id, FirstName = _identity.FirstName, LastName = _identity.LastName, Email = _identity.Email };
        SetState(AccountState.Authenticated, account, true);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync().ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        SetState(AccountState.Anonymous, null, true);
    }

    public Task WaitForStateAsync(AccountState state, CancellationToken cancellationToken = default)
    {
        TaskCompletionSource completion;
        lock (_lock)
        {
            if (_state == state)
                return Task.CompletedTask;
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiters.Add((state, completion));
        }

        return completion.Task.WaitAsync(cancellationToken);
    }

    private void SetState(AccountState newState, ChaosAccount? account, bool setAccount)
    {
        AccountState oldState;
        bool accountChanged;
        List<TaskCompletionSource> reached;
        lock (_lock)
        {
            oldState = _state;
            _state = newState;
            accountChanged = setAccount && !ReferenceEquals(_account, account);
            if (setAccount)
                _account = account;
            reached = _waiters.Where(w => w.State == newState).Select(w => w.Completion).ToList();
            _waiters.RemoveAll(w => w.State == newState);
        }

        if (oldState != newState)
            StateChanged?.Invoke(this, new AccountStateChangedEventArgs(oldState, newState));
        if (accountChanged)
            AccountChanged?.Invoke(this, new AccountChangedEventArgs(account));
        foreach (var completion in reached)
            completion.TrySetResult();
    }
}
