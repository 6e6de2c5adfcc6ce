/*
 * View model for the trial survey prompt. Taking the survey opens the survey address through the
 * shell and marks the survey as answered. Dismissing either puts the prompt off by the chosen
 * number of days or, when no positive choice is set, marks it answered too. Both paths save the
 * project settings and then raise SurveyActionCompleted.
 */
using System;
using System.Windows.Input;

using Eltador.Execution;
using Eltador.ViewModels.GeneralSettings;

namespace Eltador.ViewModels.Feedback;

public sealed class TrialSurveyViewModel : ObservableObject
{
    private const string TrialSurveyUrl = "https://www.surveymonkey.com/r/SURVEY_ID";
    private readonly IProjectSettings _projectSettings;
    private readonly IProcessProvider _processProvider;

    public ICommand TakeSurveyCommand { get; }
    public ICommand DismissCommand { get; }

    public event Action SurveyActionCompleted;

    public string SelectedReminderOption
    {
        get => _selectedReminderOption?.ToString();
        // Text that isn't an integer, such as an empty choice, is stored as null, and Dismiss then
        // treats the survey as answered.
        set => SetProperty(ref _selectedReminderOption, int.TryParse(value, out var intValue) ? (int?)intValue : null);
    }

    private int? _selectedReminderOption = 1;

    public TrialSurveyViewModel(IProjectSettings projectSettings, IProcessProvider processProvider)
    {
        _projectSettings = projectSettings;
        _processProvider = processProvider;
        TakeSurveyCommand = new RelayCommand(TakeSurvey);
        DismissCommand = new RelayCommand(Dismiss);
    }

    private void TakeSurvey(object obj)
    {
        _processProvider.Start(new System.Diagnostics.ProcessStartInfo(TrialSurveyUrl)
                               {
                                   UseShellExecute = true,
                                   Verb = "open"
                               });
        _projectSettings.SurveyAnswered = true;
        _projectSettings.Save();
        SurveyActionCompleted?.Invoke();
    }

    private void Dismiss(object obj)
    {
        if (_selectedReminderOption is { } someOption && someOption > 0)
        {
            // Example: option "7" sets the suppress date to seven days from now, in UTC.
            _projectSettings.SurveySuppressDate = DateTime.UtcNow.AddDays(_selectedReminderOption.Value);
        }
        else
        {
            _projectSettings.SurveyAnswered = true;
        }

        _projectSettings.Save();
        SurveyActionCompleted?.Invoke();
    }
}
