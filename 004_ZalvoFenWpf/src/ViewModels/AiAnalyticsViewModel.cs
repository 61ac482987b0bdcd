/*
 * Runs a chat assistant screen that also lists system alerts. Loading resets the chat to a
 * greeting and then fills the alerts from an analytics query sent through the mediator. Sending a
 * message follows a fixed order. The user's text is added and the input box cleared, then a
 * thinking placeholder is shown for 500 ms and removed, and after that the mediator is asked for a
 * reply. If the reply is empty, repeats the question, or contains a set apology phrase, the screen
 * assistant answers instead, using the current screen key.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Features.Reports;
using ZalvoFen.Wpf.Services;
using MediatR;

namespace ZalvoFen.Wpf.ViewModels;

public partial class AiAnalyticsViewModel : ObservableObject
{
    private readonly IMediator _mediator;
    private readonly IAiScreenAssistantService _screenAssistant;
    private readonly ICurrentScreenService _currentScreen;

    [ObservableProperty]
    private string _userInput = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ChatMessage> _chatMessages = new();

    [ObservableProperty]
    private ObservableCollection<AiAlertDto> _systemAlerts = new();

    public IAsyncRelayCommand LoadDataCommand { get; }

    public AiAnalyticsViewModel(IMediator mediator, IAiScreenAssistantService screenAssistant, ICurrentScreenService currentScreen)
    {
        _mediator = mediator;
        _screenAssistant = screenAssistant;
        _currentScreen = currentScreen;
        // The command calls the same private load, so running it again also wipes the
        // conversation.
        LoadDataCommand = new AsyncRelayCommand(LoadDataAsync);
        _ = LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        // Clearing before the greeting means each reload removes the earlier chat history.
        ChatMessages.Clear();
        ChatMessages.Add(new ChatMessage
        {
            Sender = "المساعد الذكي (AI)",
            Content = "أهلاً بك في المساعد الذكي من DravoVex. يمكنك سؤالي عن أي شيء مثل:\n\n• مبيعات اليوم\n• المخزون المتوفر\n• تحليل الأرباح\n• حركة العملاء\n• تنبيهات النواقص",
            IsAi = true
        });

        var analytics = await _mediator.Send(new GetAiAnalyticsQuery());
        SystemAlerts.Clear();
        foreach (var alert in analytics.Alerts)
            SystemAlerts.Add(alert);
    }

    [RelayCommand]
    private async Task SendMessageAsync()
    {
        if (string.IsNullOrWhiteSpace(UserInput)) return;

        // The text is copied before the input box is cleared, so the query and the fallback both
        // get the original question.
        var userMsg = UserInput;
        ChatMessages.Add(new ChatMessage { Sender = "أنت", Content = userMsg, IsAi = false });
        UserInput = string.Empty;

        ChatMessages.Add(new ChatMessage { Sender = "المساعد الذكي (AI)", Content = "جاري البحث والتفكير...", IsAi = true, IsThinking = true });
        await Task.Delay(500);
        
        // The placeholder is found by its IsThinking flag, and the first match is removed.
        var thinkingMsg = ChatMessages.FirstOrDefault(m => m.IsThinking);
        if (thinkingMsg != null) ChatMessages.Remove(thinkingMsg);

        var response = "";
        try
        {
            response = await _mediator.Send(new ProcessAiChatQuery(userMsg));
        }
        catch (Exception ex)
        {
            // The error becomes readable text and still goes through the fallback check below.
            response = Helpers.UserErrorMessages.From(ex, "AiAnalytics");
        }

        if (string.IsNullOrWhiteSpace(response) || response == userMsg || response.Contains("عذراً، لم أتمكن من العثور على إجابة"))
        {
            response = _screenAssistant.Answer(userMsg, _currentScreen.CurrentScreenKey);
        }

        ChatMessages.Add(new ChatMessage
        {
            Sender = "المساعد الذكي (AI)",
            Content = response,
            IsAi = true
        });
    }
}
