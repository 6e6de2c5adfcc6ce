/*
 * Records an account-related user action for click tracking, serializing the account action kind
 * and account id under the Account action type.
 */
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public class AccountUserAction(AccountActionType accountActionType, string accountId) : UserAction
{
    public override UserActionType ActionType => UserActionType.Account;

    [DataMember]
    public AccountActionType AccountActionType { get; private set; } = accountActionType;

    [DataMember]
    public string AccountId { get; private set; } = accountId;
}
