using System;

namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// Converts between BCF topic status text and the collaboration issue state enum.
/// </summary>
public static class BcfStatusToCollaborationStateConverter
{
    /// <summary>
    /// Matching is by case-insensitive substring in this order, so "Reopened" maps to Open and a
    /// status holding both "New" and "Done" maps to New; a null status throws.
    /// </summary>
    public static CollaborationIssueState ConvertBcfToCollaborationIssueState(string bcfTopicStatus)
    {
        if (ContainsIssueStateName(bcfTopicStatus, "New"))
        {
            return CollaborationIssueState.New;
        }

        if (ContainsIssueStateName(bcfTopicStatus, "Open"))
        {
            return CollaborationIssueState.Open;
        }

        if (ContainsIssueStateName(bcfTopicStatus, "Done"))
        {
            return CollaborationIssueState.Done;
        }

        if (ContainsIssueStateName(bcfTopicStatus, "Removed"))
        {
            return CollaborationIssueState.Removed;
        }

        return CollaborationIssueState.Unknown;
    }

    public static string ConvertCollaborationIssueStateToBcf(CollaborationIssueState collaborationState)
    {
        // BCF Italic type for the topic status label as custom text value
        // https://github.com/buildingSMART/BCF-XML/blob/bcf_3.0_rc4/src/building-information-model-model-view-communication/model-view-communication/topics/topics.ts#L44
        // CollaborationState.Unknown acts as a fallback for other possible types of collaboration issue state

        if (collaborationState.Equals(CollaborationIssueState.New))
        {
            return "New";
        }

        if (collaborationState.Equals(CollaborationIssueState.Open))
        {
            return "Open";
        }

        if (collaborationState.Equals(CollaborationIssueState.Done))
        {
            return "Done";
        }

        if (collaborationState.Equals(CollaborationIssueState.Removed))
        {
            return "Removed";
        }

        // Unknown and any state not listed above produce the text "Unknown", which converts back
        // to Unknown.
        return "Unknown";
    }

    /// <summary>
    /// Indicates whether the given bcfTopicStatus contains the specified stateText.
    /// </summary>
    /// <param name="topicStatus">The Topic Status that contains the issue State.</param>
    /// <param name="stateText">The State Text to search for in the <paramref name="topicStatus"/>.</param>
    /// <returns><c>true</c> if <paramref name="topicStatus"/> matched the <paramref name="stateText"/>; otherwise, <c>false</c>.</returns>
    private static bool ContainsIssueStateName(string topicStatus, string stateText)
    {
        return topicStatus.IndexOf(stateText, StringComparison.InvariantCultureIgnoreCase) != -1;
    }
}
