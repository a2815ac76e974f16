/*
 * Backs the main window of a WinUI client by holding the state and commands for navigation, the
 * home feed, the browsing center, update checks, notifications, instant messaging, one-to-one
 * calls and group voice channels. User actions arrive as RelayCommands or bound property setters,
 * which start async service calls and then write the results into observable collections and
 * properties that the view binds to. Work that can be overtaken by newer work is guarded by
 * request-version counters, cancellation token sources and, for the IM list, a one-slot semaphore,
 * so that stale results are dropped. Realtime events and continuations that run off the UI thread
 * are marshalled back through the main window's DispatcherQueue. The host constructs the object
 * and then calls InitializeAsync, which loads the session, the first feed and a delayed background
 * warm-up.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Rennofen.WinUI.Models;
using Rennofen.WinUI.Services;

#nullable disable
namespace Rennofen.WinUI.ViewModels
{
  /// <summary>
  /// Setters follow one pattern: when SetProperty reports no change they return early; otherwise
  /// they raise the change events for dependent computed properties and refresh the CanExecute
  /// state of the commands that read them.
  /// </summary>
  public sealed class MainViewModel : ObservableObject
  {
    /// <summary>
    /// Message paging asks the service for the newest N messages and grows N on each older-page
    /// load. N starts at 10 and grows by 30, capped at 200: 10, 40, 70, 100, 130, 160, 190, 200.
    /// </summary>
    private const int InitialImMessagePageSize = 10;
    private const int OlderImMessagePageSize = 30;
    private const int MaxImMessagePageSize = 200;
    /// <summary>
    /// The warm-up waits 1500 ms after it is scheduled, then pauses 250 ms between steps and
    /// preloads the message cache for at most three conversations.
    /// </summary>
    private const int StartupWarmupDelayMs = 1500;
    private const int StartupWarmupStepDelayMs = 250;
    private const int StartupImConversationWarmupCount = 3;
    private readonly IContentFeedService _contentFeedService;
    private readonly INotificationService _notificationService;
    private readonly IImService _imService;
    private readonly IImCacheService _imCacheService;
    private readonly IBrowsingCenterCacheService _browsingCenterCacheService;
    private readonly IAppUpdateService _appUpdateService;
    private readonly IImRealtimeService _imRealtimeService;
    private readonly IVoiceService _voiceService;
    private readonly IVoiceRealtimeService _voiceRealtimeService;
    private readonly IVoiceAudioDeviceService _voiceAudioDeviceService;
    private readonly IUserSessionService _sessionService;
    private readonly IMediaUrlResolver _mediaUrlResolver;
    /// <summary>
    /// Host-supplied callbacks: one shows the login overlay and one opens a content item in its own
    /// detail window.
    /// </summary>
    private readonly Action _openLoginOverlay;
    private readonly Action<TimelineItem> _openContentDetailWindow;
    private string _selectedViewName = "home";
    private string _selectedFeedTab = "全部";
    private string _searchText = string.Empty;
    private string _statusText = "正在加载内容流...";
    private NavigationItem _selectedNavigationItem;
    private string _avatarImageUrl;
    private bool _isLoading;
    private bool _isLoadingNotifications;
    private bool _isLoadingIm;
    private bool _isLoadingPersonalCenter;
    private bool _personalCenterLoaded;
    private bool _isWarmingUpIm;
    private bool _isLoadingImMessages;
    private bool _isLoadingOlderImMessages;
    private bool _hasMoreImMessages;
    private int _loadedImMessageRequestSize;
    private bool _isLoadingImStickers;
    private readonly List<ImListItem> _recentConversationItems = new List<ImListItem>();
    /// <summary>
    /// Last list fetched for each IM tab. A tab switch can show it at once while a fresh load runs.
    /// It is cleared when the owner changes or on logout.
    /// </summary>
    private readonly Dictionary<ImPanelTab, List<ImListItem>> _imTabSnapshots = new Dictionary<ImPanelTab, List<ImListItem>>();
    /// <summary>
    /// Display names and avatars keyed by user id (case-insensitive), merged by RememberUserProfile
    /// and used to label voice participants.
    /// </summary>
    private readonly Dictionary<string, ImUserProfile> _imUserProfiles = new Dictionary<string, ImUserProfile>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Groups whose member list has already been fetched, so EnsureGroupMemberProfilesAsync skips
    /// them unless it is forced.
    /// </summary>
    private readonly HashSet<string> _loadedGroupMemberProfileGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// User id the two profile caches above belong to; RefreshUserState clears them when the
    /// session user changes.
    /// </summary>
    private string _userProfileOwnerId = string.Empty;
    private bool _isDarkTheme;
    private bool _homeLoaded;
    private bool _notificationsLoaded;
    /// <summary>
    /// Tab whose items ImItems currently holds; null means none, which makes the next LoadImAsync
    /// fetch even when it is not forced.
    /// </summary>
    private ImPanelTab? _loadedImTab;
    private int _notificationUnreadCount;
    /// <summary>
    /// _recentConversationOwnerId names whose recent list is in memory, and
    /// _loadedRecentConversationOwnerId names whose list has been restored from the cache. Keeping
    /// them apart lets an in-memory reset still trigger one cache restore.
    /// </summary>
    private string _recentConversationOwnerId = string.Empty;
    private string _loadedRecentConversationOwnerId = string.Empty;
    private string _imDraftText = string.Empty;
    /// <summary>
    /// Each conversation open and each list load takes the next number from these counters, and
    /// each continuation compares its own number with the current one to discard results that a
    /// newer request has superseded. Other code increments them only to invalidate work in flight.
    /// </summary>
    private int _imOpenRequestVersion;
    private int _imListLoadRequestVersion;
    private CancellationTokenSource _imOpenCts;
    private CancellationTokenSource _imListLoadCts;
    /// <summary>
    /// Lets only one list fetch run at a time, shared between LoadImAsync, which waits for it, and
    /// the warm-up, which skips when it is taken.
    /// </summary>
    private readonly SemaphoreSlim _imListLoadGate = new SemaphoreSlim(1, 1);
    private ImPanelTabItem _selectedImTab;
    /// <summary>
    /// _selectedImListItem is the highlighted row, while _selectedImItem is the open conversation.
    /// They differ when a contact row opens the conversation object that the service returns.
    /// </summary>
    private ImListItem _selectedImListItem;
    private ImListItem _selectedImItem;
    private string _privateCallDurationText = "00:00";
    private string _privateCallStatusText = string.Empty;
    private string _voiceStatusText = "选择域群后可加入频道语音";
    private bool _isVoiceMicrophoneAvailable = true;
    private bool _isVoiceOutputAvailable = true;
    private double _voiceMicrophoneVolume = 100.0;
    private double _voiceOutputVolume = 100.0;
    private string _voiceInputDeviceId = string.Empty;
    private string _voiceOutputDeviceId = string.Empty;
    private string _voiceMicrophoneDeviceName = "默认麦克风";
    private string _voiceMicrophoneStatusText = "麦克风准备就绪";
    private string _voiceOutputDeviceName = "默认输出";
    private string _voiceOutputStatusText = "输出准备就绪";
    private PrivateCallSession _activePrivateCall;
    private VoiceChannelDetail _activeVoiceChannel;
    private VoiceChannel _selectedVoiceChannel;
    private DateTime? _privateCallConnectedAt;
    private bool _isLoadingVoiceChannels;
    private bool _isVoiceMutedBySelf;
    private bool _isVoiceDeafened;
    /// <summary>
    /// Set while device state is being copied into the volume properties, so that those setters do
    /// not schedule a write back to the device.
    /// </summary>
    private bool _isApplyingVoiceMicrophoneState;
    private bool _isApplyingVoiceOutputState;
    /// <summary>
    /// Cancellation for the running warm-up and the user id it was started for; an empty id means
    /// no warm-up is scheduled.
    /// </summary>
    private CancellationTokenSource _startupWarmupCts;
    private string _startupWarmupOwnerId = string.Empty;
    private CancellationTokenSource _privateCallStatusCts;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer _privateCallDurationTimer;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer _voiceHeartbeatTimer;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer _voiceMicrophoneVolumeTimer;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer _voiceOutputVolumeTimer;
    private const int VoiceHeartbeatIntervalSeconds = 30;
    /// <summary>
    /// In-flight flags holding 0 or 1, claimed with Interlocked.Exchange so that only one heartbeat
    /// or volume write per kind is outstanding at a time.
    /// </summary>
    private int _voiceHeartbeatInFlight;
    private int _voiceMicrophoneVolumeInFlight;
    private int _voiceOutputVolumeInFlight;
    /// <summary>
    /// One token with this timeout covers the voice leave and both realtime stops during
    /// ShutdownAsync.
    /// </summary>
    private const int VoiceShutdownTimeoutSeconds = 5;
    private AppUpdateInfo _availableUpdate;
    private string _personalCenterStatusText = "浏览中心准备就绪";
    private string _localCacheSizeText = "计算中";
    private string _localCacheStatusText = "正在统计本地缓存";
    private string _updateStatusText = "正在检查更新";
    private bool _isCheckingForUpdate;
    private bool _isInstallingUpdate;
    private string _imStatusText = "请选择 IM 页签";

    /// <summary>
    /// Supplied by the view to ask the user before switching voice channels. While it is null, a
    /// join into another channel goes ahead without asking, and a false result cancels the switch.
    /// </summary>
    public Func<VoiceChannelDetail, VoiceChannel, Task<bool>> ConfirmVoiceChannelSwitchAsync { get; set; }

    public ObservableCollection<TimelineItem> FeedItems { get; } = new ObservableCollection<TimelineItem>();

    /// <summary>
    /// Holds feed items two to seven; the first item is shown separately as FeaturedFeedItem.
    /// </summary>
    public ObservableCollection<TimelineItem> SpotlightItems { get; } = new ObservableCollection<TimelineItem>();

    public ObservableCollection<NotificationItem> Notifications { get; } = new ObservableCollection<NotificationItem>();

    public ObservableCollection<ImListItem> ImItems { get; } = new ObservableCollection<ImListItem>();

    public ObservableCollection<ImMessage> ImMessages { get; } = new ObservableCollection<ImMessage>();

    public ObservableCollection<ImStickerPack> ImStickerPacks { get; } = new ObservableCollection<ImStickerPack>();

    public ObservableCollection<VoiceChannel> VoiceChannels { get; } = new ObservableCollection<VoiceChannel>();

    public ObservableCollection<VoiceAudioDeviceOption> VoiceInputDevices { get; } = new ObservableCollection<VoiceAudioDeviceOption>();

    public ObservableCollection<VoiceAudioDeviceOption> VoiceOutputDevices { get; } = new ObservableCollection<VoiceAudioDeviceOption>();

    public ObservableCollection<TimelineItem> BrowsingHistoryItems { get; } = new ObservableCollection<TimelineItem>();

    public ObservableCollection<TimelineItem> FavoriteSnapshotItems { get; } = new ObservableCollection<TimelineItem>();

    /// <summary>
    /// Events are subscribed and every command is built before the two selections at the end are
    /// assigned, because those setters raise CanExecuteChanged on the commands and may start loads.
    /// </summary>
    public MainViewModel(
      IContentFeedService contentFeedService,
      INotificationService notificationService,
      IImService imService,
      IImCacheService imCacheService,
      IBrowsingCenterCacheService browsingCenterCacheService,
      IAppUpdateService appUpdateService,
      IImRealtimeService imRealtimeService,
      IVoiceService voiceService,
      IVoiceRealtimeService voiceRealtimeService,
      IVoiceAudioDeviceService voiceAudioDeviceService,
      IUserSessionService sessionService,
      IMediaUrlResolver mediaUrlResolver,
      Action openLoginOverlay,
      Action<TimelineItem> openContentDetailWindow)
    {
      this._contentFeedService = contentFeedService;
      this._notificationService = notificationService;
      this._imService = imService;
      this._imCacheService = imCacheService;
      this._browsingCenterCacheService = browsingCenterCacheService;
      this._appUpdateService = appUpdateService;
      this._imRealtimeService = imRealtimeService;
      this._voiceService = voiceService;
      this._voiceRealtimeService = voiceRealtimeService;
      this._voiceAudioDeviceService = voiceAudioDeviceService;
      this._sessionService = sessionService;
      this._mediaUrlResolver = mediaUrlResolver;
      this._openLoginOverlay = openLoginOverlay;
      this._openContentDetailWindow = openContentDetailWindow;
      // The session and realtime subscriptions are never removed here, so the services keep a
      // reference to this instance for as long as they live.
      this._sessionService.SessionChanged += this.OnSessionChanged;
      this._imRealtimeService.MessageReceived += this.OnImRealtimeMessageReceived;
      this._voiceRealtimeService.ChannelChanged += this.OnVoiceChannelChanged;
      this._voiceRealtimeService.ChannelDeleted += this.OnVoiceChannelDeleted;
      this._voiceRealtimeService.PresenceChanged += this.OnVoicePresenceChanged;
      this._voiceRealtimeService.ParticipantKicked += this.OnVoiceParticipantKicked;
      this.PrimaryNavigationItems = new[]
      {
        new NavigationItem("发现", "推荐 / 视频 / 图文", "\uE721", "home", ""),
        new NavigationItem("IM", "会话 / 联系人 / 域群", "\uE8BD", "im", ""),
        new NavigationItem("集市", "工坊 / 商城", "\uE719", "market", "")
      };
      this.FixedNavigationItems = new[]
      {
        new NavigationItem("个人中心", "浏览中心 / 本地缓存 / 收藏", "\uE77B", "profile", ""),
        new NavigationItem("通知中心", "通知收件箱", "\uE715", "messages", "8")
      };
      // Primary items come first, then fixed items, and OpenPersonalCenter searches this combined
      // list.
      this.NavigationItems = this.PrimaryNavigationItems.Concat(this.FixedNavigationItems).ToArray();
      this.FeedTabs = new[] { "全部", "视频", "图文" };
      this.ImTabs = new[]
      {
        new ImPanelTabItem(ImPanelTab.Conversations, "会话"),
        new ImPanelTabItem(ImPanelTab.Groups, "域群"),
        new ImPanelTabItem(ImPanelTab.Contacts, "联系人")
      };
      this.NavigateCommand = new RelayCommand<NavigationItem>(this.Navigate);
      // LoadHome loads only when the feed is not loaded yet; Refresh and Search force a reload,
      // and Search differs only in that LoadHomeAsync reads the current SearchText.
      this.LoadHomeCommand = new RelayCommand(async () => await this.LoadHomeAsync(), () => !this.IsLoading);
      this.RefreshCommand = new RelayCommand(async () => await this.LoadHomeAsync(true), () => !this.IsLoading);
      this.SearchCommand = new RelayCommand(async () => await this.LoadHomeAsync(true), () => !this.IsLoading);
      // The login overlay and logout stay disabled while the session service reports it is busy.
      this.OpenLoginCommand = new RelayCommand(this.OpenLogin, () => !this.IsSessionBusy);
      this.LogoutCommand = new RelayCommand(async () => await this.LogoutAsync(), () => this.IsLoggedIn && !this.IsSessionBusy);
      this.ToggleThemeCommand = new RelayCommand(this.ToggleTheme);
      this.OpenFeedItemCommand = new RelayCommand<TimelineItem>(this.OpenFeedItem);
      this.LoadNotificationsCommand = new RelayCommand(async () => await this.LoadNotificationsAsync(true), () => !this.IsLoadingNotifications);
      this.MarkAllNotificationsReadCommand = new RelayCommand(async () => await this.MarkAllNotificationsReadAsync(), () => this.IsLoggedIn && !this.IsLoadingNotifications);
      this.OpenNotificationCommand = new RelayCommand<NotificationItem>(this.OpenNotification);
      this.LoadImCommand = new RelayCommand(async () => await this.LoadImAsync(true), () => !this.IsLoadingIm);
      this.SelectImTabCommand = new RelayCommand<ImPanelTabItem>(this.SelectImTab);
      this.SelectImItemCommand = new RelayCommand<ImListItem>(this.SelectImItem);
      this.SendImTextCommand = new RelayCommand(async () => await this.SendImTextAsync(), () => this.CanSendImText());
      // Image sending needs both an open conversation and a non-blank file path.
      this.SendImImageCommand = new RelayCommand<string>(async path => await this.SendImImageAsync(path), path => this.SelectedImItem != null && !string.IsNullOrWhiteSpace(path));
      this.SendImStickerCommand = new RelayCommand<ImSticker>(async sticker => await this.SendImStickerAsync(sticker), sticker => this.SelectedImItem != null && sticker != null);
      // Stays disabled while packs load; LoadImStickersAsync also returns when packs already
      // exist, so only the first successful load fetches.
      this.LoadImStickersCommand = new RelayCommand(async () => await this.LoadImStickersAsync(), () => !this._isLoadingImStickers);
      this.StartPrivateCallCommand = new RelayCommand(async () => await this.StartPrivateCallAsync(), () => this.CanStartPrivateCall);
      this.EndPrivateCallCommand = new RelayCommand(async () => await this.EndPrivateCallAsync(), () => this.HasActivePrivateCall);
      // Refreshing voice channels is offered only while a group conversation is selected.
      this.RefreshVoiceChannelsCommand = new RelayCommand(async () => await this.LoadVoiceChannelsForSelectionAsync(true), () => this.HasSelectedGroupConversation && !this.IsLoadingVoiceChannels);
      this.JoinVoiceChannelCommand = new RelayCommand<VoiceChannel>(async channel => await this.JoinVoiceChannelAsync(channel), channel => this.CanJoinVoiceChannel(channel));
      this.LeaveVoiceChannelCommand = new RelayCommand(async () => await this.LeaveVoiceChannelAsync(), () => this.CanLeaveVoiceChannel());
      // Each toggle flips one flag and passes the other unchanged, so muting keeps the deafen
      // state and the reverse.
      this.ToggleVoiceMuteCommand = new RelayCommand(async () => await this.SetVoiceStateAsync(!this.IsVoiceMutedBySelf, this.IsVoiceDeafened), () => this.HasActiveVoiceChannel);
      this.ToggleVoiceDeafenCommand = new RelayCommand(async () => await this.SetVoiceStateAsync(this.IsVoiceMutedBySelf, !this.IsVoiceDeafened), () => this.HasActiveVoiceChannel);
      // Device pickers are enabled only after joining a channel, including a join known only from
      // the channel list.
      this.SelectVoiceInputDeviceCommand = new RelayCommand<VoiceAudioDeviceOption>(device => this.SelectVoiceInputDeviceAsync(device), device => this.HasJoinedVoiceChannel && device != null);
      this.SelectVoiceOutputDeviceCommand = new RelayCommand<VoiceAudioDeviceOption>(device => this.SelectVoiceOutputDeviceAsync(device), device => this.HasJoinedVoiceChannel && device != null);
      this.OpenPersonalCenterCommand = new RelayCommand(this.OpenPersonalCenter);
      this.LoadPersonalCenterCommand = new RelayCommand(async () => await this.LoadPersonalCenterAsync(true), () => !this.IsLoadingPersonalCenter);
      this.CheckForUpdatesCommand = new RelayCommand(async () => await this.CheckForUpdatesAsync(false), () => !this.IsCheckingForUpdate && !this.IsInstallingUpdate);
      this.InstallUpdateCommand = new RelayCommand(async () => await this.InstallUpdateAsync(), () => this.HasAvailableUpdate && !this.IsCheckingForUpdate && !this.IsInstallingUpdate);
      // Only shows a status message; there is no settings page behind it.
      this.SettingsCommand = new RelayCommand(() => this.StatusText = "设置功能正在迁移到 WinUI3");
      // The IM tab setter calls LoadImAsync, which returns at once here because the view name
      // starts as "home" and the IM view is not selected.
      this.SelectedImTab = this.ImTabs[0];
      // _selectedViewName already holds "home", so the view name does not change and no load
      // starts; the first feed load comes from InitializeAsync.
      this.SelectedNavigationItem = this.PrimaryNavigationItems[0];
    }

    public IReadOnlyList<NavigationItem> NavigationItems { get; }

    public IReadOnlyList<NavigationItem> PrimaryNavigationItems { get; }

    public IReadOnlyList<NavigationItem> FixedNavigationItems { get; }

    public IReadOnlyList<string> FeedTabs { get; }

    public IReadOnlyList<ImPanelTabItem> ImTabs { get; }

    public RelayCommand<NavigationItem> NavigateCommand { get; }

    public RelayCommand LoadHomeCommand { get; }

    public RelayCommand RefreshCommand { get; }

    public RelayCommand SearchCommand { get; }

    public RelayCommand OpenLoginCommand { get; }

    public RelayCommand LogoutCommand { get; }

    public RelayCommand ToggleThemeCommand { get; }

    public RelayCommand<TimelineItem> OpenFeedItemCommand { get; }

    public RelayCommand LoadNotificationsCommand { get; }

    public RelayCommand MarkAllNotificationsReadCommand { get; }

    public RelayCommand<NotificationItem> OpenNotificationCommand { get; }

    public RelayCommand LoadImCommand { get; }

    public RelayCommand<ImPanelTabItem> SelectImTabCommand { get; }

    public RelayCommand<ImListItem> SelectImItemCommand { get; }

    public RelayCommand SendImTextCommand { get; }

    public RelayCommand<string> SendImImageCommand { get; }

    public RelayCommand<ImSticker> SendImStickerCommand { get; }

    public RelayCommand LoadImStickersCommand { get; }

    public RelayCommand StartPrivateCallCommand { get; }

    public RelayCommand EndPrivateCallCommand { get; }

    public RelayCommand RefreshVoiceChannelsCommand { get; }

    public RelayCommand<VoiceChannel> JoinVoiceChannelCommand { get; }

    public RelayCommand LeaveVoiceChannelCommand { get; }

    public RelayCommand ToggleVoiceMuteCommand { get; }

    public RelayCommand ToggleVoiceDeafenCommand { get; }

    public RelayCommand<VoiceAudioDeviceOption> SelectVoiceInputDeviceCommand { get; }

    public RelayCommand<VoiceAudioDeviceOption> SelectVoiceOutputDeviceCommand { get; }

    public RelayCommand OpenPersonalCenterCommand { get; }

    public RelayCommand LoadPersonalCenterCommand { get; }

    public RelayCommand CheckForUpdatesCommand { get; }

    public RelayCommand InstallUpdateCommand { get; }

    public RelayCommand SettingsCommand { get; }

    public bool HasItems => this.FeedItems.Count > 0;

    /// <summary>
    /// The first feed item is featured, and RefreshHomeHighlights puts the next six into
    /// SpotlightItems.
    /// </summary>
    public TimelineItem FeaturedFeedItem => this.FeedItems.FirstOrDefault();

    public bool HasFeaturedFeedItem => this.FeaturedFeedItem != null;

    public bool HasSpotlightItems => this.SpotlightItems.Count > 0;

    public bool IsHomeSelected => this.SelectedViewName == "home";

    public bool IsImSelected => this.SelectedViewName == "im";

    public bool IsMessagesSelected => this.SelectedViewName == "messages";

    public bool IsPersonalCenterSelected => this.SelectedViewName == "profile";

    /// <summary>
    /// True for any view without its own panel, such as "market", which shows the selected
    /// navigation item's title and subtitle.
    /// </summary>
    public bool IsPlaceholderSelected => !this.IsHomeSelected && !this.IsImSelected && !this.IsMessagesSelected && !this.IsPersonalCenterSelected;

    public bool IsLoadingPersonalCenter
    {
      get => this._isLoadingPersonalCenter;
      private set
      {
        if (!this.SetProperty(ref this._isLoadingPersonalCenter, value, nameof (IsLoadingPersonalCenter)))
          return;
        this.LoadPersonalCenterCommand.RaiseCanExecuteChanged();
      }
    }

    public string PersonalCenterStatusText
    {
      get => this._personalCenterStatusText;
      private set => this.SetProperty(ref this._personalCenterStatusText, value, nameof (PersonalCenterStatusText));
    }

    public string LocalCacheSizeText
    {
      get => this._localCacheSizeText;
      private set => this.SetProperty(ref this._localCacheSizeText, value, nameof (LocalCacheSizeText));
    }

    public string LocalCacheStatusText
    {
      get => this._localCacheStatusText;
      private set => this.SetProperty(ref this._localCacheStatusText, value, nameof (LocalCacheStatusText));
    }

    /// <summary>
    /// These counts are computed on read and change only when RaiseBrowsingCenterStateChanged
    /// announces them.
    /// </summary>
    public string BrowsingHistoryCountText => $"{this.BrowsingHistoryItems.Count} 条";

    public string FavoriteSnapshotCountText => $"{this.FavoriteSnapshotItems.Count} 条";

    public bool HasBrowsingHistoryItems => this.BrowsingHistoryItems.Count > 0;

    public bool HasFavoriteSnapshotItems => this.FavoriteSnapshotItems.Count > 0;

    public string CurrentAppVersion => this._appUpdateService.CurrentVersion;

    /// <summary>
    /// Assigning null clears a previously found update, which disables InstallUpdateCommand through
    /// the change notifications below.
    /// </summary>
    public AppUpdateInfo AvailableUpdate
    {
      get => this._availableUpdate;
      private set
      {
        if (!this.SetProperty(ref this._availableUpdate, value, nameof (AvailableUpdate)))
          return;
        this.RaisePropertyChanged("HasAvailableUpdate");
        this.RaisePropertyChanged("AvailableUpdateVersion");
        this.RaisePropertyChanged("UpdateMenuText");
        this.InstallUpdateCommand.RaiseCanExecuteChanged();
      }
    }

    public bool HasAvailableUpdate => this.AvailableUpdate is not null;

    /// <summary>
    /// Without an update this shows the running version, so the text is never empty.
    /// </summary>
    public string AvailableUpdateVersion => this.AvailableUpdate?.LatestVersion ?? this.CurrentAppVersion;

    public string UpdateStatusText
    {
      get => this._updateStatusText;
      private set
      {
        if (!this.SetProperty(ref this._updateStatusText, value, nameof (UpdateStatusText)))
          return;
        this.RaisePropertyChanged("UpdateMenuText");
      }
    }

    /// <summary>
    /// Priority runs installing, then checking, then available update, then the idle check label.
    /// For example, while an install runs the menu shows the installing text even though an update
    /// is also available.
    /// </summary>
    public string UpdateMenuText
    {
      get
      {
        if (this.IsInstallingUpdate)
          return "正在安装更新";
        if (this.IsCheckingForUpdate)
          return "正在检查更新";
        return !this.HasAvailableUpdate ? "检查更新 · v" + this.CurrentAppVersion : "安装更新 v" + this.AvailableUpdateVersion;
      }
    }

    public bool IsCheckingForUpdate
    {
      get => this._isCheckingForUpdate;
      private set
      {
        if (!this.SetProperty(ref this._isCheckingForUpdate, value, nameof (IsCheckingForUpdate)))
          return;
        this.RaisePropertyChanged("UpdateMenuText");
        this.CheckForUpdatesCommand.RaiseCanExecuteChanged();
        this.InstallUpdateCommand.RaiseCanExecuteChanged();
      }
    }

    public bool IsInstallingUpdate
    {
      get => this._isInstallingUpdate;
      private set
      {
        if (!this.SetProperty(ref this._isInstallingUpdate, value, nameof (IsInstallingUpdate)))
          return;
        this.RaisePropertyChanged("UpdateMenuText");
        this.CheckForUpdatesCommand.RaiseCanExecuteChanged();
        this.InstallUpdateCommand.RaiseCanExecuteChanged();
      }
    }

    /// <summary>
    /// Read from the session each time rather than cached, so RefreshUserState has to raise the
    /// change itself.
    /// </summary>
    public bool IsLoggedIn => this._sessionService.CurrentSession.IsLoggedIn;

    public bool IsLoggedOut => !this.IsLoggedIn;

    public bool IsSessionBusy => this._sessionService.IsBusy;

    public bool IsLoadingNotifications
    {
      get => this._isLoadingNotifications;
      private set
      {
        if (!this.SetProperty(ref this._isLoadingNotifications, value, nameof (IsLoadingNotifications)))
          return;
        this.LoadNotificationsCommand.RaiseCanExecuteChanged();
        this.MarkAllNotificationsReadCommand.RaiseCanExecuteChanged();
      }
    }

    public bool HasNotifications => this.Notifications.Count > 0;

    public bool HasImItems => this.ImItems.Count > 0;

    public bool ShowImEmptyState => !this.IsLoadingIm && !this.HasImItems;

    public bool HasSelectedImItem => this.SelectedImItem is not null;

    /// <summary>
    /// The panel flags follow the Source of the open conversation: Conversations opens the private
    /// panel, Groups the group panel, and a null selection or a Contacts item leaves the
    /// placeholder.
    /// </summary>
    public bool HasSelectedPrivateConversation => this.SelectedImItem?.Source == ImPanelTab.Conversations;

    public bool ShowPrivateConversationPanel => this.HasSelectedPrivateConversation;

    /// <summary>
    /// Messages are hidden while a one-to-one call is active, so the call panel takes their place.
    /// </summary>
    public bool ShowPrivateMessagesPanel => this.ShowPrivateConversationPanel && !this.HasActivePrivateCall;

    public bool ShowGroupConversationPanel => this.HasSelectedGroupConversation;

    public bool ShowImConversationPlaceholder => !this.ShowPrivateConversationPanel && !this.ShowGroupConversationPanel;

    public bool HasImMessages => this.ImMessages.Count > 0;

    public bool HasMoreImMessages => this._hasMoreImMessages;

    public bool IsLoadingOlderImMessages => this._isLoadingOlderImMessages;

    public bool IsLoadingIm
    {
      get => this._isLoadingIm;
      private set
      {
        if (!this.SetProperty(ref this._isLoadingIm, value, nameof (IsLoadingIm)))
          return;
        this.LoadImCommand.RaiseCanExecuteChanged();
        this.RaisePropertyChanged("ShowImEmptyState");
      }
    }

    public bool IsLoadingImMessages
    {
      get => this._isLoadingImMessages;
      private set => this.SetProperty(ref this._isLoadingImMessages, value, nameof (IsLoadingImMessages));
    }

    /// <summary>
    /// Any change calls LoadImAsync(true) without awaiting it; that load returns at once unless the
    /// IM view is selected.
    /// </summary>
    public ImPanelTabItem SelectedImTab
    {
      get => this._selectedImTab;
      private set
      {
        if (!this.SetProperty(ref this._selectedImTab, value, nameof (SelectedImTab)))
          return;
        this.RaisePropertyChanged("SelectedImTabTitle");
        this.RaisePropertyChanged("IsImConversationsTabSelected");
        this.RaisePropertyChanged("IsImGroupsTabSelected");
        this.RaisePropertyChanged("IsImContactsTabSelected");
        this.LoadImAsync(true);
      }
    }

    public string SelectedImTabTitle => this.SelectedImTab?.Title ?? "IM";

    public bool IsImConversationsTabSelected => this.SelectedImTab?.Tab == ImPanelTab.Conversations;

    public bool IsImGroupsTabSelected => this.SelectedImTab?.Tab == ImPanelTab.Groups;

    public bool IsImContactsTabSelected => this.SelectedImTab?.Tab == ImPanelTab.Contacts;

    /// <summary>
    /// Many computed panel flags and command states read this property, so every change
    /// re-announces them all.
    /// </summary>
    public ImListItem SelectedImItem
    {
      get => this._selectedImItem;
      private set
      {
        if (!this.SetProperty(ref this._selectedImItem, value, nameof (SelectedImItem)))
          return;
        this.RaisePropertyChanged("HasSelectedImItem");
        this.RaisePropertyChanged("HasSelectedPrivateConversation");
        this.RaisePropertyChanged("ShowPrivateConversationPanel");
        this.RaisePropertyChanged("ShowPrivateMessagesPanel");
        this.RaisePropertyChanged("ShowGroupConversationPanel");
        this.RaisePropertyChanged("ShowImConversationPlaceholder");
        this.RaisePropertyChanged("CanStartPrivateCall");
        this.RaisePropertyChanged("HasSelectedGroupConversation");
        this.RaisePropertyChanged("ShowVoiceChannelPanel");
        this.RaisePropertyChanged("PrivateCallTitle");
        this.SendImTextCommand.RaiseCanExecuteChanged();
        this.SendImImageCommand.RaiseCanExecuteChanged();
        this.SendImStickerCommand.RaiseCanExecuteChanged();
        this.StartPrivateCallCommand.RaiseCanExecuteChanged();
        this.RefreshVoiceChannelsCommand.RaiseCanExecuteChanged();
        this.JoinVoiceChannelCommand.RaiseCanExecuteChanged();
      }
    }

    public bool CanStartPrivateCall => this.SelectedImItem?.Source == ImPanelTab.Conversations;

    public bool HasActivePrivateCall => this._activePrivateCall is not null;

    public bool IsPrivateCallConnected => this._activePrivateCall?.IsConnected ?? false;

    public bool HasSelectedGroupConversation => this.SelectedImItem?.Source == ImPanelTab.Groups;

    public bool ShowVoiceChannelPanel => this.HasSelectedGroupConversation;

    public bool HasVoiceChannels => this.VoiceChannels.Count > 0;

    public bool HasActiveVoiceChannel => this._activeVoiceChannel is not null;

    /// <summary>
    /// Client-side fallback for stale backend participant lists: if this client has joined a channel,
    /// it must still be able to see/leave the channel or adjust its local audio state.
    /// </summary>
    public bool HasJoinedVoiceChannel => HasActiveVoiceChannel
        || VoiceChannels.Any(channel => channel.CurrentUserJoined);

    public bool IsLoadingVoiceChannels
    {
      get => this._isLoadingVoiceChannels;
      private set
      {
        if (!this.SetProperty(ref this._isLoadingVoiceChannels, value, nameof (IsLoadingVoiceChannels)))
          return;
        this.RefreshVoiceChannelsCommand.RaiseCanExecuteChanged();
      }
    }

    public VoiceChannel SelectedVoiceChannel
    {
      get => this._selectedVoiceChannel;
      private set => this.SetProperty(ref this._selectedVoiceChannel, value, nameof (SelectedVoiceChannel));
    }

    public string VoiceStatusText
    {
      get => this._voiceStatusText;
      private set => this.SetProperty(ref this._voiceStatusText, value, nameof (VoiceStatusText));
    }

    /// <summary>
    /// Without an active channel, fixed labels are shown; the subtitle uses the online text plus
    /// the SFU provider, or "SFU" when none is given.
    /// </summary>
    public string ActiveVoiceChannelTitle => this._activeVoiceChannel != null ? this._activeVoiceChannel.Name : "频道语音";

    public string ActiveVoiceChannelSubtitle => this._activeVoiceChannel != null ? this._activeVoiceChannel.OnlineText + " · " + (this._activeVoiceChannel.Sfu?.Provider ?? "SFU") : "未加入频道";

    public bool IsVoiceMutedBySelf
    {
      get => this._isVoiceMutedBySelf;
      private set
      {
        if (!this.SetProperty(ref this._isVoiceMutedBySelf, value, nameof (IsVoiceMutedBySelf)))
          return;
        this.RaisePropertyChanged("VoiceMuteButtonText");
      }
    }

    public bool IsVoiceDeafened
    {
      get => this._isVoiceDeafened;
      private set
      {
        if (!this.SetProperty(ref this._isVoiceDeafened, value, nameof (IsVoiceDeafened)))
          return;
        this.RaisePropertyChanged("VoiceDeafenButtonText");
      }
    }

    public bool IsVoiceMicrophoneAvailable
    {
      get => this._isVoiceMicrophoneAvailable;
      private set => this.SetProperty(ref this._isVoiceMicrophoneAvailable, value, nameof (IsVoiceMicrophoneAvailable));
    }

    /// <summary>
    /// Public so that a slider can bind two ways. The value is rounded and clamped before storing:
    /// 57.6 becomes 58, 130 becomes 100 and -4 becomes 0. A change then schedules a debounced
    /// device write unless device state is being applied.
    /// </summary>
    public double VoiceMicrophoneVolume
    {
      get => this._voiceMicrophoneVolume;
      set
      {
        double volume = Math.Clamp(Math.Round(value), 0.0, 100.0);
        if (!this.SetProperty(ref this._voiceMicrophoneVolume, volume, nameof (VoiceMicrophoneVolume)))
          return;
        this.RaisePropertyChanged("VoiceMicrophoneVolumeText");
        if (this._isApplyingVoiceMicrophoneState)
          return;
        this.ScheduleVoiceMicrophoneVolumeApply();
      }
    }

    /// <summary>
    /// Formatted with no decimals, for example 58 becomes "58%".
    /// </summary>
    public string VoiceMicrophoneVolumeText => $"{this.VoiceMicrophoneVolume:0}%";

    public string VoiceMicrophoneDeviceName
    {
      get => this._voiceMicrophoneDeviceName;
      private set => this.SetProperty(ref this._voiceMicrophoneDeviceName, value, nameof (VoiceMicrophoneDeviceName));
    }

    public string VoiceMicrophoneStatusText
    {
      get => this._voiceMicrophoneStatusText;
      private set => this.SetProperty(ref this._voiceMicrophoneStatusText, value, nameof (VoiceMicrophoneStatusText));
    }

    public string VoiceMuteButtonText => this.IsVoiceMutedBySelf ? "取消静音" : "静音";

    public string VoiceDeafenButtonText => this.IsVoiceDeafened ? "取消拒听" : "拒听";

    public bool IsVoiceOutputAvailable
    {
      get => this._isVoiceOutputAvailable;
      private set => this.SetProperty(ref this._isVoiceOutputAvailable, value, nameof (IsVoiceOutputAvailable));
    }

    /// <summary>
    /// Same rounding, clamping and debounce as the microphone volume, but the write goes to the
    /// output device.
    /// </summary>
    public double VoiceOutputVolume
    {
      get => this._voiceOutputVolume;
      set
      {
        double volume = Math.Clamp(Math.Round(value), 0.0, 100.0);
        if (!this.SetProperty(ref this._voiceOutputVolume, volume, nameof (VoiceOutputVolume)))
          return;
        this.RaisePropertyChanged("VoiceOutputVolumeText");
        if (this._isApplyingVoiceOutputState)
          return;
        this.ScheduleVoiceOutputVolumeApply();
      }
    }

    public string VoiceOutputVolumeText => $"{this.VoiceOutputVolume:0}%";

    public string VoiceOutputDeviceName
    {
      get => this._voiceOutputDeviceName;
      private set => this.SetProperty(ref this._voiceOutputDeviceName, value, nameof (VoiceOutputDeviceName));
    }

    public string VoiceOutputStatusText
    {
      get => this._voiceOutputStatusText;
      private set => this.SetProperty(ref this._voiceOutputStatusText, value, nameof (VoiceOutputStatusText));
    }

    /// <summary>
    /// Both overloads format "group title / channel name" through the private overload, which looks
    /// up the group title among known IM items.
    /// </summary>
    public string FormatVoiceChannelLocation(VoiceChannelDetail channel) => this.FormatVoiceChannelLocation(channel.GroupId, channel.Name);

    public string FormatVoiceChannelLocation(VoiceChannel channel) => this.FormatVoiceChannelLocation(channel.GroupId, channel.Name);

    /// <summary>
    /// Uses the open conversation's title, so it follows the selection rather than the call itself.
    /// </summary>
    public string PrivateCallTitle => this.SelectedImItem is not null ? "正在与 " + this.SelectedImItem.Title + " 语音通话" : "语音通话";

    public string PrivateCallStatusText
    {
      get => this._privateCallStatusText;
      private set => this.SetProperty(ref this._privateCallStatusText, value, nameof (PrivateCallStatusText));
    }

    public string PrivateCallDurationText
    {
      get => this._privateCallDurationText;
      private set => this.SetProperty(ref this._privateCallDurationText, value, nameof (PrivateCallDurationText));
    }

    public ImListItem SelectedImListItem
    {
      get => this._selectedImListItem;
      private set => this.SetProperty(ref this._selectedImListItem, value, nameof (SelectedImListItem));
    }

    public string ImStatusText
    {
      get => this._imStatusText;
      private set => this.SetProperty(ref this._imStatusText, value, nameof (ImStatusText));
    }

    /// <summary>
    /// Public for two-way binding, and each edit re-evaluates whether the send command can run.
    /// </summary>
    public string ImDraftText
    {
      get => this._imDraftText;
      set
      {
        if (!this.SetProperty(ref this._imDraftText, value, nameof (ImDraftText)))
          return;
        this.SendImTextCommand.RaiseCanExecuteChanged();
      }
    }

    public int NotificationUnreadCount
    {
      get => this._notificationUnreadCount;
      private set
      {
        if (!this.SetProperty(ref this._notificationUnreadCount, value, nameof (NotificationUnreadCount)))
          return;
        this.RaisePropertyChanged("NotificationStatusText");
      }
    }

    /// <summary>
    /// Zero or a negative count shows the no-unread text; 3 shows "3 条未读".
    /// </summary>
    public string NotificationStatusText => this.NotificationUnreadCount <= 0 ? "暂无未读" : $"{this.NotificationUnreadCount} 条未读";

    public string DisplayName => this._sessionService.CurrentSession.User?.Nickname ?? "未登录";

    public string UserLevelText
    {
      get
      {
        PublicUser user = this._sessionService.CurrentSession.User;
        return user is null ? "点击登录" : $"Lv.{user.Level}";
      }
    }

    public string UserLevelTitle => this._sessionService.CurrentSession.User?.DisplayLevelTitle ?? "点击登录";

    /// <summary>
    /// First character of the trimmed display name in upper case, for example " alice" gives "A";
    /// it falls back to "S" when logged out or when the name is blank.
    /// </summary>
    public string AvatarFallback
    {
      get
      {
        string displayName = this.DisplayName.Trim();
        return !string.IsNullOrWhiteSpace(displayName) && !this.IsLoggedOut ? displayName.Substring(0, 1).ToUpperInvariant() : "S";
      }
    }

    public bool HasAvatar => !string.IsNullOrWhiteSpace(this.AvatarImageUrl);

    public string AvatarImageUrl
    {
      get => this._avatarImageUrl;
      private set
      {
        if (!this.SetProperty(ref this._avatarImageUrl, value, nameof (AvatarImageUrl)))
          return;
        this.RaisePropertyChanged("HasAvatar");
      }
    }

    /// <summary>
    /// A null item is stored but does not change the view name, so the current view stays open.
    /// </summary>
    public NavigationItem SelectedNavigationItem
    {
      get => this._selectedNavigationItem;
      set
      {
        if (!this.SetProperty(ref this._selectedNavigationItem, value, nameof (SelectedNavigationItem)) || value is null)
          return;
        this.SelectedViewName = value.ViewName;
      }
    }

    /// <summary>
    /// A change to a known view starts its load without awaiting it. Each load method checks its
    /// own loaded flag, so returning to a view does not fetch again; "market" starts nothing.
    /// </summary>
    public string SelectedViewName
    {
      get => this._selectedViewName;
      private set
      {
        if (!this.SetProperty(ref this._selectedViewName, value, nameof (SelectedViewName)))
          return;
        this.RaisePropertyChanged("IsHomeSelected");
        this.RaisePropertyChanged("IsImSelected");
        this.RaisePropertyChanged("IsMessagesSelected");
        this.RaisePropertyChanged("IsPersonalCenterSelected");
        this.RaisePropertyChanged("IsPlaceholderSelected");
        this.RaisePropertyChanged("PlaceholderTitle");
        this.RaisePropertyChanged("PlaceholderSubtitle");
        if (value == "messages")
          this.LoadNotificationsAsync();
        else if (value == "im")
          this.LoadImAsync();
        else if (value == "home")
          this.LoadHomeAsync();
        else if (value == "profile")
          this.LoadPersonalCenterAsync();
      }
    }

    /// <summary>
    /// A tab change marks the feed stale and forces a reload. If a load is running, that call
    /// returns at once, and the running load reloads when it sees the filter changed.
    /// </summary>
    public string SelectedFeedTab
    {
      get => this._selectedFeedTab;
      set
      {
        if (!this.SetProperty(ref this._selectedFeedTab, value, nameof (SelectedFeedTab)))
          return;
        this.RaisePropertyChanged("IsAllFeedTabSelected");
        this.RaisePropertyChanged("IsVideoFeedTabSelected");
        this.RaisePropertyChanged("IsImageTextFeedTabSelected");
        this._homeLoaded = false;
        this.LoadHomeAsync(true);
      }
    }

    public bool IsAllFeedTabSelected => this.SelectedFeedTab == "全部";

    public bool IsVideoFeedTabSelected => this.SelectedFeedTab == "视频";

    public bool IsImageTextFeedTabSelected => this.SelectedFeedTab == "图文";

    public string SearchText
    {
      get => this._searchText;
      set => this.SetProperty(ref this._searchText, value, nameof (SearchText));
    }

    public bool IsLoading
    {
      get => this._isLoading;
      private set
      {
        if (!this.SetProperty(ref this._isLoading, value, nameof (IsLoading)))
          return;
        this.LoadHomeCommand.RaiseCanExecuteChanged();
        this.RefreshCommand.RaiseCanExecuteChanged();
        this.SearchCommand.RaiseCanExecuteChanged();
      }
    }

    public string StatusText
    {
      get => this._statusText;
      private set => this.SetProperty(ref this._statusText, value, nameof (StatusText));
    }

    public bool IsDarkTheme
    {
      get => this._isDarkTheme;
      private set
      {
        if (!this.SetProperty(ref this._isDarkTheme, value, nameof (IsDarkTheme)))
          return;
        this.RaisePropertyChanged("ThemeIcon");
        this.RaisePropertyChanged("ThemeName");
      }
    }

    public string ThemeIcon => !this.IsDarkTheme ? "\uE706" : "\uE708";

    public string ThemeName => !this.IsDarkTheme ? "日间模式" : "夜间模式";

    public string PlaceholderTitle => this.SelectedNavigationItem?.Title ?? "RennoFen";

    public string PlaceholderSubtitle => this.SelectedNavigationItem?.Subtitle ?? "功能正在迁移到 WinUI3";

    /// <summary>
    /// Session start-up errors are swallowed, so the app continues in whatever session state
    /// results. User state is then refreshed before the unread count and feed, which need
    /// IsLoggedIn, and only after that is the warm-up scheduled.
    /// </summary>
    public async Task InitializeAsync()
    {
      try
      {
        await this._sessionService.InitializeAsync();
      }
      catch
      {
      }
      this.RefreshUserState();
      await this.RefreshNotificationUnreadCountAsync();
      await this.LoadHomeAsync();
      this.ScheduleStartupWarmup();
      // The silent check is not awaited, so start-up finishes while it runs, and a failure leaves
      // the status text unchanged.
      this.CheckForUpdatesAsync(true);
    }

    /// <summary>
    /// A running load makes later calls return at once, and without force an already loaded feed is
    /// kept.
    /// </summary>
    public async Task LoadHomeAsync(bool force = false)
    {
      if (this.IsLoading)
        return;
      if (!force && this._homeLoaded)
        return;
      // The filter is captured before the request so that the end of the method can tell whether
      // the tab changed while the fetch ran.
      ContentFeedFilter filter = this.GetCurrentFilter();
      try
      {
        this.IsLoading = true;
        this.StatusText = "正在加载内容流...";
        // Fetches only the first page, with 36 items, for the current filter and search text.
        IReadOnlyList<TimelineItem> feedItems = (await this._contentFeedService.GetFeedAsync(filter, this.SearchText, 1, 36)).Items;
        this.FeedItems.Clear();
        foreach (TimelineItem timelineItem in feedItems)
          this.FeedItems.Add(timelineItem);
        this.RefreshHomeHighlights();
        // Favorite snapshots are saved after the feed is shown; failures inside that call are
        // swallowed there and do not reach the catch below.
        await this.SaveFavoriteSnapshotsAsync(feedItems);
        this._homeLoaded = true;
        this.StatusText = this.FeedItems.Count == 0 ? "暂无内容" : $"已加载 {this.FeedItems.Count} 条内容";
      }
      catch (Exception ex)
      {
        this.FeedItems.Clear();
        this.RefreshHomeHighlights();
        // Service errors of the API exception type show their own message, and any other error
        // shows a generic failure text.
        this.StatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "内容加载失败，请稍后再试";
      }
      finally
      {
        // Raised on success and on failure alike, because both paths change the collection.
        this.RaisePropertyChanged("HasItems");
        this.RaisePropertyChanged("FeaturedFeedItem");
        this.RaisePropertyChanged("HasFeaturedFeedItem");
        this.RaisePropertyChanged("HasSpotlightItems");
        this.IsLoading = false;
      }
      // A tab picked while this load ran found it loading; the feed is loaded again for that tab.
      if (filter != this.GetCurrentFilter())
        await this.LoadHomeAsync(true);
    }

    /// <summary>
    /// Takes indexes 1 to 6 of the feed. A 3-item feed gives 2 spotlight items, and a 1-item feed
    /// gives none.
    /// </summary>
    private void RefreshHomeHighlights()
    {
      this.SpotlightItems.Clear();
      foreach (TimelineItem timelineItem in this.FeedItems.Skip(1).Take(6))
        this.SpotlightItems.Add(timelineItem);
      this.RaisePropertyChanged("FeaturedFeedItem");
      this.RaisePropertyChanged("HasFeaturedFeedItem");
      this.RaisePropertyChanged("HasSpotlightItems");
    }

    /// <summary>
    /// Any tab text other than the two media tabs maps to All.
    /// </summary>
    private ContentFeedFilter GetCurrentFilter()
    {
      string selectedFeedTab = this.SelectedFeedTab;
      ContentFeedFilter currentFilter;
      switch (selectedFeedTab)
      {
        case "视频":
          currentFilter = ContentFeedFilter.Video;
          break;
        case "图文":
          currentFilter = ContentFeedFilter.ImageText;
          break;
        default:
          currentFilter = ContentFeedFilter.All;
          break;
      }
      return currentFilter;
    }

    private void Navigate(NavigationItem item)
    {
      if (item == null)
        return;
      this.SelectedNavigationItem = item;
    }

    /// <summary>
    /// Selecting the item runs the normal view change, which loads the personal center if needed.
    /// </summary>
    private void OpenPersonalCenter()
    {
      NavigationItem navigationItem = this.NavigationItems.FirstOrDefault(item => item.ViewName == "profile");
      if (navigationItem == null)
        return;
      this.SelectedNavigationItem = navigationItem;
    }

    /// <summary>
    /// A running check or install makes the call return at once. silent hides only the failure
    /// message; the checking text is still shown, and a null result means the app is current.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool silent)
    {
      if (this.IsCheckingForUpdate || this.IsInstallingUpdate)
        return;
      try
      {
        this.IsCheckingForUpdate = true;
        this.UpdateStatusText = "正在检查更新";
        AppUpdateInfo appUpdateInfo = await this._appUpdateService.CheckAsync();
        // Stored before the status text is set, so a null result also clears an update found by an
        // earlier check.
        this.AvailableUpdate = appUpdateInfo;
        if (appUpdateInfo == null)
        {
          this.UpdateStatusText = "当前已是最新版本 v" + this.CurrentAppVersion;
        }
        else
        {
          this.UpdateStatusText = appUpdateInfo.Mandatory ? "发现必须更新版本 v" + appUpdateInfo.LatestVersion : "发现新版本 v" + appUpdateInfo.LatestVersion;
        }
      }
      catch
      {
        if (!silent)
        {
          this.UpdateStatusText = "更新检查失败，请稍后重试";
        }
      }
      finally
      {
        this.IsCheckingForUpdate = false;
      }
    }

    /// <summary>
    /// On success IsInstallingUpdate stays true and the main window is asked to close; only a
    /// failure resets it so that the user can retry.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
      if (this.AvailableUpdate == null || this.IsInstallingUpdate)
        return;
      try
      {
        this.IsInstallingUpdate = true;
        this.UpdateStatusText = "正在下载 v" + this.AvailableUpdate.LatestVersion;
        await this._appUpdateService.StartInstallAsync(this.AvailableUpdate);
        this.UpdateStatusText = "更新程序已启动，正在关闭客户端";
        App.MainWindowInstance?.Close();
      }
      catch (Exception ex)
      {
        this.UpdateStatusText = ex.Message;
        this.IsInstallingUpdate = false;
      }
    }

    /// <summary>
    /// The cache summary, history and favorites are read concurrently. WhenAll throws if any of
    /// them fails, and in that case none of the results is applied.
    /// </summary>
    private async Task LoadPersonalCenterAsync(bool force = false)
    {
      if (this.IsLoadingPersonalCenter)
        return;
      if (!force && this._personalCenterLoaded)
        return;
      try
      {
        this.IsLoadingPersonalCenter = true;
        this.PersonalCenterStatusText = "正在同步本地浏览数据";
        // Logged-out browsing is stored under the fixed owner "local", as CurrentBrowsingOwnerId
        // shows.
        string ownerId = this.CurrentBrowsingOwnerId;
        Task<BrowsingCenterCacheSummary> cacheSummaryTask = this._browsingCenterCacheService.GetCacheSummaryAsync();
        // History and favorites are each limited to 24 items.
        Task<IReadOnlyList<TimelineItem>> historyItemsTask = this._browsingCenterCacheService.LoadHistoryAsync(ownerId, 24);
        Task<IReadOnlyList<TimelineItem>> favoriteItemsTask = this._browsingCenterCacheService.LoadFavoriteSnapshotsAsync(ownerId, 24);
        await Task.WhenAll(cacheSummaryTask, historyItemsTask, favoriteItemsTask);
        BrowsingCenterCacheSummary cacheSummaryResult = await cacheSummaryTask;
        this.LocalCacheSizeText = MainViewModel.FormatByteSize(cacheSummaryResult.TotalBytes);
        this.LocalCacheStatusText = $"{cacheSummaryResult.FileCount} 个本地缓存文件";
        MainViewModel.ReplaceTimelineItems(this.BrowsingHistoryItems, await historyItemsTask);
        MainViewModel.ReplaceTimelineItems(this.FavoriteSnapshotItems, await favoriteItemsTask);
        this._personalCenterLoaded = true;
        this.PersonalCenterStatusText = "浏览中心已更新";
        this.RaiseBrowsingCenterStateChanged();
      }
      catch
      {
        this.PersonalCenterStatusText = "浏览中心数据加载失败，请稍后重试";
      }
      finally
      {
        this.IsLoadingPersonalCenter = false;
      }
    }

    /// <summary>
    /// Only items marked favorite are saved, and a list with none does nothing. After saving, the
    /// personal center is marked stale and reloads at once only while it is visible; errors are
    /// swallowed so the feed load is not affected.
    /// </summary>
    private async Task SaveFavoriteSnapshotsAsync(IEnumerable<TimelineItem> items)
    {
      List<TimelineItem> list = items.Where(item => item.IsFavorite).ToList();
      if (list.Count == 0)
        return;
      try
      {
        await this._browsingCenterCacheService.SaveFavoriteSnapshotsAsync(this.CurrentBrowsingOwnerId, list);
        this._personalCenterLoaded = false;
        if (!this.IsPersonalCenterSelected)
          return;
        await this.LoadPersonalCenterAsync(true);
      }
      catch
      {
      }
    }

    /// <summary>
    /// Same stale-and-reload pattern as favorites, for one opened item; errors are swallowed so
    /// opening the item continues.
    /// </summary>
    private async Task RememberBrowsingHistoryAsync(TimelineItem item)
    {
      try
      {
        await this._browsingCenterCacheService.SaveHistoryItemAsync(this.CurrentBrowsingOwnerId, item);
        this._personalCenterLoaded = false;
        if (!this.IsPersonalCenterSelected)
          return;
        await this.LoadPersonalCenterAsync(true);
      }
      catch
      {
      }
    }

    /// <summary>
    /// Clears and refills in place, so bindings keep the same collection instance.
    /// </summary>
    private static void ReplaceTimelineItems(ObservableCollection<TimelineItem> target, IEnumerable<TimelineItem> items)
    {
      target.Clear();
      foreach (TimelineItem timelineItem in items)
        target.Add(timelineItem);
    }

    private void RaiseBrowsingCenterStateChanged()
    {
      this.RaisePropertyChanged("BrowsingHistoryCountText");
      this.RaisePropertyChanged("FavoriteSnapshotCountText");
      this.RaisePropertyChanged("HasBrowsingHistoryItems");
      this.RaisePropertyChanged("HasFavoriteSnapshotItems");
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches GB. 500 gives "500 B",
    /// 1536 gives "1.5 KB" and 1048576 gives "1 MB"; two terabytes stop at GB as "2048 GB", and
    /// negative input is treated as 0.
    /// </summary>
    private static string FormatByteSize(long bytes)
    {
      string[] units = new string[4] { "B", "KB", "MB", "GB" };
      long byteCount = Math.Max(0L, bytes);
      double size = byteCount;
      int index;
      for (index = 0; size >= 1024.0 && index < units.Length - 1; size /= 1024.0)
        ++index;
      // Plain bytes are printed as whole numbers; larger units use at most one decimal.
      return index == 0 ? $"{byteCount} {units[index]}" : $"{size:0.#} {units[index]}";
    }

    /// <summary>
    /// Tapping the current tab forces a reload. A different tab cancels the open and list loads,
    /// resets the selection, shows that tab's snapshot if one exists, and then assigns the tab,
    /// whose setter starts a forced load.
    /// </summary>
    private void SelectImTab(ImPanelTabItem tab)
    {
      if (tab == null)
        return;
      if (this.SelectedImTab == tab)
      {
        this.LoadImAsync(true);
      }
      else
      {
        this._imOpenCts?.Cancel();
        this._imListLoadCts?.Cancel();
        // Incrementing both counters makes continuations of the cancelled loads drop their results
        // even if they ignore the token.
        Interlocked.Increment(ref this._imOpenRequestVersion);
        Interlocked.Increment(ref this._imListLoadRequestVersion);
        this.SelectedImListItem = null;
        this.SelectedImItem = null;
        this.ImDraftText = string.Empty;
        this.ImMessages.Clear();
        // Without a snapshot, _loadedImTab is cleared so that the coming load does not treat the
        // old items as already loaded.
        if (!this.TryApplyImTabSnapshot(tab.Tab))
          this._loadedImTab = null;
        this.ImStatusText = "正在加载" + tab.Title + "...";
        this.RaisePropertyChanged("HasImMessages");
        this.SelectedImTab = tab;
      }
    }

    /// <summary>
    /// Reselecting the open conversation is ignored, unless its open is still running, in which
    /// case the open restarts.
    /// </summary>
    private void SelectImItem(ImListItem item)
    {
      if (item == null)
        return;
      if (!this.IsLoadingImMessages && this.SelectedImItem != null && MainViewModel.IsSameConversation(this.SelectedImItem, item))
        return;
      this.OpenImItemAsync(item);
    }

    /// <summary>
    /// Cancels the previous open and takes a new version number, then selects the item at once and
    /// clears the message view. Each later step runs only if that version is still current. Cached
    /// messages are shown first, then the newest server page replaces them and is cached, and
    /// finally the conversation is marked read.
    /// </summary>
    private async Task OpenImItemAsync(ImListItem item)
    {
      if (item == null)
        return;
      this._imOpenCts?.Cancel();
      this._imOpenCts?.Dispose();
      this._imOpenCts = new CancellationTokenSource();
      CancellationToken cancellationToken = this._imOpenCts.Token;
      // This version is compared after every await; SelectImTab, LoadImAsync and RefreshUserState
      // also increment it to stop this open.
      int openRequestVersion = Interlocked.Increment(ref this._imOpenRequestVersion);
      this.SelectedImListItem = item;
      this.SelectedImItem = item;
      // A call still running is ended on the server too, not only dropped here.
      if (this._activePrivateCall != null)
        _ = this._imService.EndPrivateCallAsync(this._activePrivateCall.CallId);
      // false keeps the IM status text, which is set to the opening message just below.
      this.ClearActivePrivateCall(false);
      this.ImDraftText = string.Empty;
      this.ImMessages.Clear();
      // Paging starts over for the new conversation; LoadOlderImMessagesAsync refuses to run until
      // hasMore becomes true after the first page.
      this._loadedImMessageRequestSize = 0;
      this._hasMoreImMessages = false;
      this._isLoadingOlderImMessages = false;
      this.RaisePropertyChanged("HasImMessages");
      this.RaisePropertyChanged("HasMoreImMessages");
      this.RaisePropertyChanged("IsLoadingOlderImMessages");
      try
      {
        this.IsLoadingImMessages = true;
        this.ImStatusText = "正在打开 " + item.Title + "...";
        string ownerId = this.CurrentOwnerId;
        // A contact row is turned by the service into a private conversation; other rows are
        // opened as they are.
        ImListItem conversation = item.Source != ImPanelTab.Contacts ? item : await this._imService.OpenPrivateConversationAsync(item, cancellationToken);
        if (openRequestVersion != this._imOpenRequestVersion || cancellationToken.IsCancellationRequested)
          return;
        this.SelectedImItem = conversation;
        this.UpsertRecentConversation(conversation);
        // The realtime subscriptions and voice channel loading are started without being awaited,
        // so the messages below load alongside them.
        this._imRealtimeService.SyncSubscriptionsAsync(this.GetRealtimeSubscriptionItems(conversation), conversation);
        this.LoadVoiceChannelsForSelectionAsync(true);
        IReadOnlyList<ImMessage> cachedMessages = await this._imCacheService.LoadMessagesAsync(ownerId, conversation, cancellationToken);
        if (openRequestVersion != this._imOpenRequestVersion || cancellationToken.IsCancellationRequested)
          return;
        if (cachedMessages.Count > 0)
        {
          // The cache may hold more than a page, but only the last 10 are shown; with 45 cached
          // messages the view shows 10 and the status text reports 45.
          this.ReplaceImMessages(cachedMessages.TakeLast(InitialImMessagePageSize));
          this.ImStatusText = $"已从本地缓存加载 {cachedMessages.Count} 条消息，正在同步最新记录...";
        }
        IReadOnlyList<ImMessage> messages = await this._imService.GetMessagesAsync(conversation, InitialImMessagePageSize, cancellationToken);
        if (openRequestVersion != this._imOpenRequestVersion || cancellationToken.IsCancellationRequested)
          return;
        // Own messages are re-stamped with the session nickname and avatar before they are shown
        // or cached.
        List<ImMessage> list = messages.Select(this.NormalizeImMessageOwnership).ToList();
        this.ReplaceImMessages(list);
        await this._imCacheService.SaveMessagesAsync(ownerId, conversation, list, cancellationToken);
        this._loadedImMessageRequestSize = InitialImMessagePageSize;
        // A full page suggests more history: 10 of 10 messages enables older loading, while 7 does
        // not.
        this._hasMoreImMessages = messages.Count >= InitialImMessagePageSize;
        this.RaisePropertyChanged("HasMoreImMessages");
        this.ImStatusText = messages.Count == 0 ? "暂无聊天记录" : $"已加载 {messages.Count} 条消息";
        try
        {
          // A failure to mark the conversation read is ignored and leaves the unread counts as
          // they were.
          await this._imService.MarkReadAsync(conversation, cancellationToken);
          this.MarkConversationReadLocally(conversation);
        }
        catch
        {
        }
      }
      catch (OperationCanceledException)
      {
      }
      catch (Exception ex)
      {
        if (openRequestVersion != this._imOpenRequestVersion || cancellationToken.IsCancellationRequested)
          return;
        // Cached messages already on screen are kept when the server sync fails; only an empty
        // view is reset.
        if (this.ImMessages.Count == 0)
        {
          this.ImMessages.Clear();
          this.RaisePropertyChanged("HasImMessages");
        }
        this.ImStatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "会话打开失败。";
      }
      finally
      {
        // Only the newest open clears the loading flag, so a superseded open cannot hide the
        // indicator of the open that replaced it.
        if (openRequestVersion == this._imOpenRequestVersion)
          this.IsLoadingImMessages = false;
      }
    }

    private bool CanSendImText() => this.SelectedImItem != null && !string.IsNullOrWhiteSpace(this.ImDraftText);

    /// <summary>
    /// Returns how many messages were inserted at the top. The service takes only a count, so each
    /// call re-requests the newest N messages with a larger N, drops those already shown and
    /// prepends the rest in time order. From 10 loaded, N becomes 40; if 40 arrive and 10 are
    /// already shown, 30 are inserted.
    /// </summary>
    public async Task<int> LoadOlderImMessagesAsync()
    {
      ImListItem conversation = this.SelectedImItem;
      // Nothing happens without an open conversation, while a load is running, when there is no
      // more history, or once the 200-message cap is reached.
      if (conversation == null || this._isLoadingOlderImMessages || !this._hasMoreImMessages || this._loadedImMessageRequestSize >= MaxImMessagePageSize)
        return 0;
      try
      {
        try
        {
          this._isLoadingOlderImMessages = true;
          this.RaisePropertyChanged("IsLoadingOlderImMessages");
          int nextSize = Math.Min(this._loadedImMessageRequestSize + OlderImMessagePageSize, MaxImMessagePageSize);
          int openRequestVersion = this._imOpenRequestVersion;
          IReadOnlyList<ImMessage> sourceMessages = await this._imService.GetMessagesAsync(conversation, nextSize);
          // A page that arrives after another conversation was opened belongs to the old one and
          // is dropped.
          if (openRequestVersion != this._imOpenRequestVersion)
            return 0;
          HashSet<string> existingIds = this.ImMessages.Select(message => message.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
          List<ImMessage> older = sourceMessages.Select(this.NormalizeImMessageOwnership).Where(message => !existingIds.Contains(message.Id)).OrderBy(message => message.SendTime).ToList();
          this.RememberUserProfiles(older);
          // Inserting from the last item to the first at index 0 keeps ascending order: older [a,
          // b, c] goes in as c, then b, then a, which leaves a, b, c on top.
          for (int index = older.Count - 1; index >= 0; --index)
            this.ImMessages.Insert(0, older[index]);
          this._loadedImMessageRequestSize = nextSize;
          // More history is assumed only when the full window came back and the cap is not
          // reached. When N reaches 200, this becomes false even if 200 messages arrived.
          this._hasMoreImMessages = sourceMessages.Count >= nextSize && nextSize < MaxImMessagePageSize;
          this.RaisePropertyChanged("HasImMessages");
          this.RaisePropertyChanged("HasMoreImMessages");
          // The whole visible list is written to the cache, and only when something new was added.
          if (older.Count > 0)
            await this._imCacheService.SaveMessagesAsync(this.CurrentOwnerId, conversation, this.ImMessages);
          return older.Count;
        }
        catch (Exception ex)
        {
          this.ImStatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "Load older messages failed.";
          return 0;
        }
      }
      finally
      {
        this._isLoadingOlderImMessages = false;
        this.RaisePropertyChanged("IsLoadingOlderImMessages");
      }
    }

    /// <summary>
    /// The draft is trimmed before sending. The server's copy of the sent message is normalized,
    /// appended unless a realtime event already added it, cached, and used to update the list
    /// preview.
    /// </summary>
    public async Task SendImTextAsync()
    {
      ImListItem conversation = this.SelectedImItem;
      string content = this.ImDraftText.Trim();
      if (conversation == null || string.IsNullOrWhiteSpace(content))
        return;
      try
      {
        this.IsLoadingImMessages = true;
        this.SendImTextCommand.RaiseCanExecuteChanged();
        ImMessage normalized = this.NormalizeImMessageOwnership(await this._imService.SendTextAsync(conversation, content));
        this.AppendImMessageIfMissing(normalized);
        await this._imCacheService.AppendMessageAsync(this.CurrentOwnerId, conversation, normalized);
        this.UpdateImListPreview(conversation, normalized);
        // The draft is cleared only after success, so a failed send leaves the text for a retry.
        this.ImDraftText = string.Empty;
        this.RaisePropertyChanged("HasImMessages");
        this.ImStatusText = "已发送";
      }
      catch (Exception ex)
      {
        this.ImStatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "消息发送失败。";
      }
      finally
      {
        this.IsLoadingImMessages = false;
        this.SendImTextCommand.RaiseCanExecuteChanged();
      }
    }

    /// <summary>
    /// Same flow as text sending, with the service uploading the file at the path; the draft is
    /// left untouched.
    /// </summary>
    public async Task SendImImageAsync(string filePath)
    {
      ImListItem conversation = this.SelectedImItem;
      if (conversation == null || string.IsNullOrWhiteSpace(filePath))
        return;
      try
      {
        this.IsLoadingImMessages = true;
        this.ImStatusText = "Uploading image...";
        ImMessage normalized = this.NormalizeImMessageOwnership(await this._imService.SendImageAsync(conversation, filePath));
        this.AppendImMessageIfMissing(normalized);
        await this._imCacheService.AppendMessageAsync(this.CurrentOwnerId, conversation, normalized);
        this.UpdateImListPreview(conversation, normalized);
        this.RaisePropertyChanged("HasImMessages");
        this.ImStatusText = "Image sent.";
      }
      catch (Exception ex)
      {
        this.ImStatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "Image send failed.";
      }
      finally
      {
        this.IsLoadingImMessages = false;
      }
    }

    /// <summary>
    /// Same flow as text sending, but it does not set IsLoadingImMessages.
    /// </summary>
    private async Task SendImStickerAsync(ImSticker sticker)
    {
      ImListItem conversation = this.SelectedImItem;
      if (conversation == null || sticker == null)
        return;
      try
      {
        ImMessage normalized = this.NormalizeImMessageOwnership(await this._imService.SendStickerAsync(conversation, sticker));
        this.AppendImMessageIfMissing(normalized);
        await this._imCacheService.AppendMessageAsync(this.CurrentOwnerId, conversation, normalized);
        this.UpdateImListPreview(conversation, normalized);
        this.RaisePropertyChanged("HasImMessages");
        this.ImStatusText = "Sticker sent.";
      }
      catch (Exception ex)
      {
        this.ImStatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "Sticker send failed.";
      }
    }

    /// <summary>
    /// Loads the packs once; later calls return while packs exist. silent is used by the warm-up to
    /// keep failures out of the IM status.
    /// </summary>
    public async Task LoadImStickersAsync(bool silent = false)
    {
      if (this._isLoadingImStickers || this.ImStickerPacks.Count > 0)
        return;
      try
      {
        this._isLoadingImStickers = true;
        this.LoadImStickersCommand.RaiseCanExecuteChanged();
        IReadOnlyList<ImStickerPack> packs = await this._imService.GetStickerPacksAsync();
        this.ImStickerPacks.Clear();
        foreach (ImStickerPack imStickerPack in packs)
          this.ImStickerPacks.Add(imStickerPack);
      }
      catch (Exception ex)
      {
        if (!silent)
          this.ImStatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "Sticker loading failed.";
      }
      finally
      {
        this._isLoadingImStickers = false;
        this.LoadImStickersCommand.RaiseCanExecuteChanged();
      }
    }

    /// <summary>
    /// Without a group selection the channel list is emptied. For a group it subscribes to voice
    /// events, fetches member profiles alongside the channel list so that participants can be
    /// named, restores the active channel from the list, and refills the list.
    /// </summary>
    private async Task LoadVoiceChannelsForSelectionAsync(bool force = false)
    {
      ImListItem group = this.SelectedImItem;
      if (group?.Source != ImPanelTab.Groups)
      {
        if (this.VoiceChannels.Count > 0)
        {
          this.VoiceChannels.Clear();
          this.RaiseVoiceChannelListChanged();
        }
        this.VoiceStatusText = "选择域群后可加入频道语音";
      }
      else
      {
        // An unforced call is skipped while loading; a forced one runs even if another load is in
        // progress.
        if (this.IsLoadingVoiceChannels && !force)
          return;
        try
        {
          this.IsLoadingVoiceChannels = true;
          this.VoiceStatusText = "正在加载频道语音...";
          try
          {
            // A failed subscription is ignored here, so the channel list still loads without live
            // updates.
            await this._voiceRealtimeService.SubscribeGroupAsync(group.Id);
          }
          catch
          {
          }
          // Started before the channel request and awaited after it, so both requests run at the
          // same time.
          Task profileLoadTask = this.EnsureGroupMemberProfilesAsync(group.Id, force);
          IReadOnlyList<VoiceChannel> source = await this._voiceService.GetChannelsAsync(group.Id);
          await profileLoadTask;
          List<VoiceChannel> list = source.Select(this.HydrateVoiceChannelParticipants).ToList();
          // This runs before the list is refilled, so MarkActiveVoiceChannel below sees the active
          // channel that this snapshot implies.
          this.RestoreActiveVoiceChannelFromSnapshot(group.Id, list);
          this.VoiceChannels.Clear();
          foreach (VoiceChannel voiceChannel in list)
            this.VoiceChannels.Add(this.MarkActiveVoiceChannel(voiceChannel));
          this.RaiseVoiceChannelListChanged();
          this.VoiceStatusText = this.VoiceChannels.Count == 0 ? "暂无频道语音" : "选择频道即可加入语音";
        }
        catch (Exception ex)
        {
          this.VoiceStatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "频道语音加载失败";
        }
        finally
        {
          this.IsLoadingVoiceChannels = false;
        }
      }
    }

    /// <summary>
    /// Joining needs a group selection, a joinable channel, and a channel different from the active
    /// one (ids compared case-insensitively).
    /// </summary>
    private bool CanJoinVoiceChannel(VoiceChannel channel)
    {
      return channel != null
          && this.HasSelectedGroupConversation
          && channel.CanJoin
          && !string.Equals(this._activeVoiceChannel?.Id, channel.Id, StringComparison.OrdinalIgnoreCase);
    }

    private bool CanLeaveVoiceChannel()
    {
      return this._activeVoiceChannel is not null || this.VoiceChannels.Any(channel => channel.CurrentUserJoined);
    }

    /// <summary>
    /// Works out the current channel, asks before switching when the target differs, subscribes to
    /// the target group, joins with the realtime connection id and the user's nickname and avatar,
    /// then marks the result active.
    /// </summary>
    private async Task JoinVoiceChannelAsync(VoiceChannel channel)
    {
      if (channel == null)
        return;
      try
      {
        // The current channel is taken from the active channel, then from a list entry flagged as
        // joined, then from the server.
        VoiceChannelDetail currentChannel = this._activeVoiceChannel ?? this.CreateActiveVoiceChannelFromJoinedSnapshot() ?? await this._voiceService.GetCurrentChannelAsync();
        if (currentChannel != null
            && !string.Equals(currentChannel.Id, channel.Id, StringComparison.OrdinalIgnoreCase)
            && this.ConfirmVoiceChannelSwitchAsync is not null
            && !await this.ConfirmVoiceChannelSwitchAsync(currentChannel, channel))
        {
          this.VoiceStatusText = "已取消切换语音频道";
          return;
        }

        // Unlike the channel load, a subscription failure here ends the join through the catch
        // below.
        await this._voiceRealtimeService.SubscribeGroupAsync(channel.GroupId);
        PublicUser user = this._sessionService.CurrentSession.User;
        // Missing connection id, nickname or avatar are sent as empty strings.
        VoiceChannelDetail voiceChannelDetail = await this._voiceService.JoinAsync(channel.Id, this._voiceRealtimeService.ConnectionId ?? string.Empty, user?.Nickname ?? string.Empty, user?.AvatarUrl ?? string.Empty);
        this.ApplyActiveVoiceChannel(voiceChannelDetail);
        // The list entry is replaced with the participants from the join result.
        this.UpsertVoiceChannel(voiceChannelDetail.Channel.With(participants: voiceChannelDetail.Participants));
        this.VoiceStatusText = "已加入 " + voiceChannelDetail.Name;
      }
      catch (Exception ex)
      {
        this.VoiceStatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "加入频道语音失败";
      }
    }

    /// <summary>
    /// The channel to leave is found the same three ways as in a join; when none is found, nothing
    /// happens.
    /// </summary>
    private async Task LeaveVoiceChannelAsync()
    {
      VoiceChannelDetail voiceChannelDetail = this._activeVoiceChannel ?? this.CreateActiveVoiceChannelFromJoinedSnapshot() ?? await this._voiceService.GetCurrentChannelAsync();
      if (voiceChannelDetail == null)
        return;
      try
      {
        // The realtime connection id is sent only when the server lists this user on that
        // connection; see ResolveVoiceLeaveConnectionId.
        VoiceChannelDetail detail = await this._voiceService.LeaveAsync(voiceChannelDetail.Id, this.ResolveVoiceLeaveConnectionId(voiceChannelDetail));
        detail = this.HydrateVoiceChannelDetail(detail);
        // The server's answer decides the outcome. If it still lists this user as joined, the
        // channel stays active and the status asks the user to leave again.
        bool left = !detail.CurrentUserJoined;
        if (left)
          this.ClearActiveVoiceChannel();
        else
          this.ApplyActiveVoiceChannel(detail);
        this.UpsertVoiceChannel(detail.Channel.With(participants: detail.Participants));
        this.VoiceStatusText = left ? "已离开频道语音" : "频道状态仍在同步，请再次退出";
      }
      catch (Exception ex)
      {
        this.VoiceStatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "离开频道语音失败";
      }
    }

    /// <summary>
    /// Changes the local device mute only for the flags that differ, then tells the server. On
    /// success the device results are shown; on failure any device change is reverted, without
    /// waiting for the revert.
    /// </summary>
    private async Task SetVoiceStateAsync(bool isMutedBySelf, bool isDeafened)
    {
      VoiceChannelDetail active = this._activeVoiceChannel;
      if (active == null)
        return;
      bool previousMuted = this.IsVoiceMutedBySelf;
      bool previousDeafened = this.IsVoiceDeafened;
      VoiceAudioDeviceState inputState = null;
      VoiceAudioDeviceState outputState = null;
      try
      {
        if (previousMuted != isMutedBySelf)
          inputState = await this._voiceAudioDeviceService.SetInputMutedAsync(this._voiceInputDeviceId, isMutedBySelf);
        if (previousDeafened != isDeafened)
          outputState = await this._voiceAudioDeviceService.SetOutputMutedAsync(this._voiceOutputDeviceId, isDeafened);
        // The server call comes after the local mute, so the user is muted locally even while the
        // request is in flight.
        VoiceChannelDetail detail = await this._voiceService.SetStateAsync(active.Id, isMutedBySelf, isDeafened);
        this.ApplyActiveVoiceChannel(detail);
        this.UpsertVoiceChannel(detail.Channel.With(participants: detail.Participants));
        // Device state is applied only for the side that changed; an unavailable device gets a
        // message saying the channel state still updated.
        if (outputState != null)
          this.ApplyVoiceOutputDeviceState(outputState, outputState.IsAvailable ? (isDeafened ? "输出已静音" : "输出已开启") : "频道状态已更新，未检测到可用输出设备");
        if (inputState != null)
          this.ApplyVoiceInputDeviceState(inputState, inputState.IsAvailable ? (isMutedBySelf ? "麦克风已静音" : "麦克风已开启") : "频道状态已更新，未检测到可用麦克风");
        this.VoiceStatusText = "频道语音状态已更新";
      }
      catch (Exception ex)
      {
        if (previousMuted != isMutedBySelf)
          this._voiceAudioDeviceService.SetInputMutedAsync(this._voiceInputDeviceId, previousMuted);
        if (previousDeafened != isDeafened)
          this._voiceAudioDeviceService.SetOutputMutedAsync(this._voiceOutputDeviceId, previousDeafened);
        this.VoiceStatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "频道语音状态更新失败";
      }
    }

    /// <summary>
    /// Hydrates participant names, stores the detail as active, and reads this user's mute and
    /// deafen flags from the participant entry that matches the session user id. With no match,
    /// both flags are false.
    /// </summary>
    private void ApplyActiveVoiceChannel(VoiceChannelDetail detail)
    {
      detail = this.HydrateVoiceChannelDetail(detail);
      this._activeVoiceChannel = detail;
      this.SelectedVoiceChannel = detail.Channel;
      string currentUserId = this.CurrentOwnerId;
      VoiceParticipant voiceParticipant = detail.Participants.FirstOrDefault(participant => !string.IsNullOrWhiteSpace(currentUserId) && string.Equals(participant.UserId, currentUserId, StringComparison.OrdinalIgnoreCase));
      this.IsVoiceMutedBySelf = voiceParticipant?.IsMutedBySelf ?? false;
      this.IsVoiceDeafened = voiceParticipant?.IsDeafened ?? false;
      // Runs on every apply, including presence updates; the timer is created once, but each call
      // also sends an immediate heartbeat and resyncs the devices.
      StartVoiceHeartbeat();
      _ = SyncVoiceAudioDevicesForActiveChannelAsync();
      this.RaiseVoiceStateChanged();
    }

    /// <summary>
    /// Clears only local state and timers; callers that need the server to know must call it
    /// themselves first.
    /// </summary>
    private void ClearActiveVoiceChannel()
    {
      this.StopVoiceHeartbeat();
      this.StopVoiceMicrophoneVolumeTimer();
      this.StopVoiceOutputVolumeTimer();
      this._activeVoiceChannel = null;
      this.SelectedVoiceChannel = null;
      this.IsVoiceMutedBySelf = false;
      this.IsVoiceDeafened = false;
      this.RaiseVoiceStateChanged();
    }

    /// <summary>
    /// Picks the saved input device, or the default one, falling back to the default when the saved
    /// device is gone, applies the current mute, and does the same for output. The device lists are
    /// fetched in parallel. ConfigureAwait(false) lets continuations leave the UI thread, so UI
    /// updates go through EnqueueOrApply.
    /// </summary>
    private async Task SyncVoiceAudioDevicesForActiveChannelAsync()
    {
      if (!this.HasJoinedVoiceChannel)
        return;
      // Both lists start at once and are awaited only at the end, so they overlap with the device
      // lookups.
      Task<IReadOnlyList<VoiceAudioDeviceOption>> inputDevicesTask = this._voiceAudioDeviceService.GetInputDevicesAsync();
      Task<IReadOnlyList<VoiceAudioDeviceOption>> outputDevicesTask = this._voiceAudioDeviceService.GetOutputDevicesAsync();
      VoiceAudioDeviceState state = string.IsNullOrWhiteSpace(this._voiceInputDeviceId)
        ? await _voiceAudioDeviceService.GetDefaultInputDeviceAsync().ConfigureAwait(false)
        : await _voiceAudioDeviceService.GetInputDeviceAsync(this._voiceInputDeviceId).ConfigureAwait(false);
      // A stored device that is no longer available is replaced by the system default.
      if (!state.IsAvailable && !string.IsNullOrWhiteSpace(this._voiceInputDeviceId))
      {
        state = await this._voiceAudioDeviceService.GetDefaultInputDeviceAsync().ConfigureAwait(false);
      }
      // The mute state is pushed only to an available device, so that the device matches the
      // channel state.
      if (state.IsAvailable)
      {
        state = await this._voiceAudioDeviceService.SetInputMutedAsync(state.DeviceId, this.IsVoiceMutedBySelf).ConfigureAwait(false);
      }
      // The closure reads IsVoiceMutedBySelf when it runs on the UI thread, not when it was
      // queued.
      EnqueueOrApply(() => this.ApplyVoiceInputDeviceState(state, state.IsAvailable ? (this.IsVoiceMutedBySelf ? "麦克风已静音" : "麦克风已开启") : "未检测到可用麦克风"));

      VoiceAudioDeviceState outputState = string.IsNullOrWhiteSpace(this._voiceOutputDeviceId)
        ? await _voiceAudioDeviceService.GetDefaultOutputDeviceAsync().ConfigureAwait(false)
        : await _voiceAudioDeviceService.GetOutputDeviceAsync(this._voiceOutputDeviceId).ConfigureAwait(false);
      if (!outputState.IsAvailable && !string.IsNullOrWhiteSpace(this._voiceOutputDeviceId))
      {
        outputState = await this._voiceAudioDeviceService.GetDefaultOutputDeviceAsync().ConfigureAwait(false);
      }
      if (outputState.IsAvailable)
      {
        outputState = await this._voiceAudioDeviceService.SetOutputMutedAsync(outputState.DeviceId, this.IsVoiceDeafened).ConfigureAwait(false);
      }
      IReadOnlyList<VoiceAudioDeviceOption> inputDevices = await inputDevicesTask.ConfigureAwait(false);
      IReadOnlyList<VoiceAudioDeviceOption> outputDevices = await outputDevicesTask.ConfigureAwait(false);
      EnqueueOrApply(() =>
      {
        this.ReplaceVoiceDeviceOptions(this.VoiceInputDevices, inputDevices);
        this.ReplaceVoiceDeviceOptions(this.VoiceOutputDevices, outputDevices);
        this.ApplyVoiceOutputDeviceState(outputState, outputState.IsAvailable ? (this.IsVoiceDeafened ? "输出已静音" : "输出已开启") : "未检测到可用输出设备");
        this.SelectVoiceInputDeviceCommand.RaiseCanExecuteChanged();
        this.SelectVoiceOutputDeviceCommand.RaiseCanExecuteChanged();
      });
    }

    /// <summary>
    /// Sets the guard flag so that writing VoiceMicrophoneVolume does not schedule a write back to
    /// the device. An unavailable state empties the stored id, so the next sync falls back to the
    /// default device.
    /// </summary>
    private void ApplyVoiceInputDeviceState(VoiceAudioDeviceState state, string statusText = null)
    {
      this._isApplyingVoiceMicrophoneState = true;
      try
      {
        this.IsVoiceMicrophoneAvailable = state.IsAvailable;
        this._voiceInputDeviceId = state.IsAvailable ? state.DeviceId : string.Empty;
        this.VoiceMicrophoneDeviceName = FormatVoiceDeviceName(state);
        this.VoiceMicrophoneStatusText = statusText ?? (state.IsAvailable ? (state.IsMuted ? "麦克风已静音" : "麦克风已开启") : "未检测到可用麦克风");
        this.VoiceMicrophoneVolume = state.Volume;
      }
      finally
      {
        this._isApplyingVoiceMicrophoneState = false;
      }
    }

    /// <summary>
    /// Output counterpart of ApplyVoiceInputDeviceState, with the same guard and empty-id fallback.
    /// </summary>
    private void ApplyVoiceOutputDeviceState(VoiceAudioDeviceState state, string statusText = null)
    {
      this._isApplyingVoiceOutputState = true;
      try
      {
        this.IsVoiceOutputAvailable = state.IsAvailable;
        this._voiceOutputDeviceId = state.IsAvailable ? state.DeviceId : string.Empty;
        this.VoiceOutputDeviceName = FormatVoiceDeviceName(state);
        this.VoiceOutputStatusText = statusText ?? (state.IsAvailable ? (state.IsMuted ? "输出已静音" : "输出已开启") : "未检测到可用输出设备");
        this.VoiceOutputVolume = state.Volume;
      }
      finally
      {
        this._isApplyingVoiceOutputState = false;
      }
    }

    private void ReplaceVoiceDeviceOptions(ObservableCollection<VoiceAudioDeviceOption> target, IReadOnlyList<VoiceAudioDeviceOption> devices)
    {
      target.Clear();
      foreach (VoiceAudioDeviceOption voiceAudioDeviceOption in devices)
        target.Add(voiceAudioDeviceOption);
    }

    /// <summary>
    /// The system default marker is added only to an available device.
    /// </summary>
    private static string FormatVoiceDeviceName(VoiceAudioDeviceState state)
    {
      return state.IsAvailable && state.IsSystemDefault
        ? state.DeviceName + "（系统默认）"
        : state.DeviceName;
    }

    /// <summary>
    /// Debounces slider moves: each call restarts a 140 ms one-shot timer, so moves at 0, 50 and
    /// 100 ms lead to one write at about 240 ms. Without a window dispatcher the write starts at
    /// once. Nothing is scheduled before a channel is joined.
    /// </summary>
    private void ScheduleVoiceMicrophoneVolumeApply()
    {
      if (!this.HasJoinedVoiceChannel)
        return;
      Microsoft.UI.Dispatching.DispatcherQueue dispatcherQueue = App.MainWindowInstance?.DispatcherQueue;
      if (dispatcherQueue == null)
      {
        _ = this.ApplyVoiceMicrophoneVolumeAsync(this.VoiceMicrophoneVolume);
      }
      else
      {
        if (this._voiceMicrophoneVolumeTimer == null)
        {
          this._voiceMicrophoneVolumeTimer = dispatcherQueue.CreateTimer();
          this._voiceMicrophoneVolumeTimer.Interval = TimeSpan.FromMilliseconds(140.0);
          this._voiceMicrophoneVolumeTimer.Tick += this.OnVoiceMicrophoneVolumeTimerTick;
        }
        if (this._voiceMicrophoneVolumeTimer.IsRunning)
          this._voiceMicrophoneVolumeTimer.Stop();
        this._voiceMicrophoneVolumeTimer.Start();
      }
    }

    /// <summary>
    /// Returns when the timer was never created or is not running; the null case makes the
    /// expression true.
    /// </summary>
    private void StopVoiceMicrophoneVolumeTimer()
    {
      if (!this._voiceMicrophoneVolumeTimer?.IsRunning ?? true)
        return;
      this._voiceMicrophoneVolumeTimer.Stop();
    }

    /// <summary>
    /// Stopping in the handler makes the timer fire once; the volume is read at tick time, so the
    /// last slider value wins.
    /// </summary>
    private void OnVoiceMicrophoneVolumeTimerTick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
    {
      sender.Stop();
      _ = this.ApplyVoiceMicrophoneVolumeAsync(this.VoiceMicrophoneVolume);
    }

    /// <summary>
    /// If a write is already in flight, this one is rescheduled through the debounce, so the newest
    /// value is applied after the current write. The device result is copied back on the UI thread
    /// and may adjust the slider to what the device accepted.
    /// </summary>
    private async Task ApplyVoiceMicrophoneVolumeAsync(double volume)
    {
      if (!this.HasJoinedVoiceChannel)
        return;
      if (Interlocked.Exchange(ref this._voiceMicrophoneVolumeInFlight, 1) == 1)
      {
        this.ScheduleVoiceMicrophoneVolumeApply();
        return;
      }
      try
      {
        VoiceAudioDeviceState state = await this._voiceAudioDeviceService.SetInputVolumeAsync(this._voiceInputDeviceId, volume).ConfigureAwait(false);
        EnqueueOrApply(() => this.ApplyVoiceInputDeviceState(state, state.IsAvailable
          ? $"麦克风输入 {state.Volume:0}%"
          : "未检测到可用麦克风"));
      }
      finally
      {
        // Released in finally, so a failed device call does not block later writes.
        Interlocked.Exchange(ref this._voiceMicrophoneVolumeInFlight, 0);
      }
    }

    /// <summary>
    /// Output counterpart of ScheduleVoiceMicrophoneVolumeApply, with the same 140 ms debounce.
    /// </summary>
    private void ScheduleVoiceOutputVolumeApply()
    {
      if (!this.HasJoinedVoiceChannel)
        return;
      Microsoft.UI.Dispatching.DispatcherQueue dispatcherQueue = App.MainWindowInstance?.DispatcherQueue;
      if (dispatcherQueue == null)
      {
        _ = this.ApplyVoiceOutputVolumeAsync(this.VoiceOutputVolume);
      }
      else
      {
        if (this._voiceOutputVolumeTimer == null)
        {
          this._voiceOutputVolumeTimer = dispatcherQueue.CreateTimer();
          this._voiceOutputVolumeTimer.Interval = TimeSpan.FromMilliseconds(140.0);
          this._voiceOutputVolumeTimer.Tick += this.OnVoiceOutputVolumeTimerTick;
        }
        if (this._voiceOutputVolumeTimer.IsRunning)
          this._voiceOutputVolumeTimer.Stop();
        this._voiceOutputVolumeTimer.Start();
      }
    }

    private void StopVoiceOutputVolumeTimer()
    {
      if (!this._voiceOutputVolumeTimer?.IsRunning ?? true)
        return;
      this._voiceOutputVolumeTimer.Stop();
    }

    private void OnVoiceOutputVolumeTimerTick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
    {
      sender.Stop();
      _ = this.ApplyVoiceOutputVolumeAsync(this.VoiceOutputVolume);
    }

    /// <summary>
    /// Output counterpart of ApplyVoiceMicrophoneVolumeAsync, with the same in-flight handling.
    /// </summary>
    private async Task ApplyVoiceOutputVolumeAsync(double volume)
    {
      if (!this.HasJoinedVoiceChannel)
        return;
      if (Interlocked.Exchange(ref this._voiceOutputVolumeInFlight, 1) == 1)
      {
        this.ScheduleVoiceOutputVolumeApply();
        return;
      }
      try
      {
        VoiceAudioDeviceState state = await this._voiceAudioDeviceService.SetOutputVolumeAsync(this._voiceOutputDeviceId, volume).ConfigureAwait(false);
        EnqueueOrApply(() => this.ApplyVoiceOutputDeviceState(state, state.IsAvailable
          ? $"输出音量 {state.Volume:0}%"
          : "未检测到可用输出设备"));
      }
      finally
      {
        Interlocked.Exchange(ref this._voiceOutputVolumeInFlight, 0);
      }
    }

    /// <summary>
    /// Looks up the chosen device and applies the current mute so the new microphone matches the
    /// channel state. An unavailable device is still applied, which clears the stored id.
    /// </summary>
    private async Task SelectVoiceInputDeviceAsync(VoiceAudioDeviceOption device)
    {
      if (device == null || !this.HasJoinedVoiceChannel)
        return;
      VoiceAudioDeviceState state = await this._voiceAudioDeviceService.GetInputDeviceAsync(device.Id).ConfigureAwait(false);
      if (state.IsAvailable)
      {
        state = await this._voiceAudioDeviceService.SetInputMutedAsync(state.DeviceId, this.IsVoiceMutedBySelf).ConfigureAwait(false);
      }
      EnqueueOrApply(() =>
      {
        this.ApplyVoiceInputDeviceState(state, state.IsAvailable ? (this.IsVoiceMutedBySelf ? "麦克风已静音" : "麦克风已开启") : "未检测到可用麦克风");
        this.SelectVoiceInputDeviceCommand.RaiseCanExecuteChanged();
      });
    }

    /// <summary>
    /// Output counterpart of SelectVoiceInputDeviceAsync; the current deafen state is applied to
    /// the new device.
    /// </summary>
    private async Task SelectVoiceOutputDeviceAsync(VoiceAudioDeviceOption device)
    {
      if (device == null || !this.HasJoinedVoiceChannel)
        return;
      VoiceAudioDeviceState state = await this._voiceAudioDeviceService.GetOutputDeviceAsync(device.Id).ConfigureAwait(false);
      if (state.IsAvailable)
      {
        state = await this._voiceAudioDeviceService.SetOutputMutedAsync(state.DeviceId, this.IsVoiceDeafened).ConfigureAwait(false);
      }
      EnqueueOrApply(() =>
      {
        this.ApplyVoiceOutputDeviceState(state, state.IsAvailable ? (this.IsVoiceDeafened ? "输出已静音" : "输出已开启") : "未检测到可用输出设备");
        this.SelectVoiceOutputDeviceCommand.RaiseCanExecuteChanged();
      });
    }

    /// <summary>
    /// Needs a login and an active channel. The 30-second timer is created only once a window
    /// dispatcher exists; without one, only the immediate heartbeat below is sent.
    /// </summary>
    private void StartVoiceHeartbeat()
    {
      if (!this.IsLoggedIn || this._activeVoiceChannel == null)
        return;
      Microsoft.UI.Dispatching.DispatcherQueue dispatcherQueue = App.MainWindowInstance?.DispatcherQueue;
      if (dispatcherQueue != null && this._voiceHeartbeatTimer == null)
      {
        this._voiceHeartbeatTimer = dispatcherQueue.CreateTimer();
        this._voiceHeartbeatTimer.Interval = TimeSpan.FromSeconds(VoiceHeartbeatIntervalSeconds);
        this._voiceHeartbeatTimer.Tick += this.OnVoiceHeartbeatTimerTick;
      }
      if (this._voiceHeartbeatTimer != null && !this._voiceHeartbeatTimer.IsRunning)
        this._voiceHeartbeatTimer.Start();
      _ = SendVoiceHeartbeatAsync();
    }

    private void StopVoiceHeartbeat()
    {
      if (!this._voiceHeartbeatTimer?.IsRunning ?? true)
        return;
      this._voiceHeartbeatTimer.Stop();
    }

    private void OnVoiceHeartbeatTimerTick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args) => _ = this.SendVoiceHeartbeatAsync();

    /// <summary>
    /// Uses the active channel or a joined list entry and stops the timer when there is none or
    /// when logged out. A false answer from the server clears the channel, on the UI thread, but
    /// only if that same channel is still the one in use. Exceptions are ignored, so the timer
    /// simply tries again.
    /// </summary>
    private async Task SendVoiceHeartbeatAsync()
    {
      VoiceChannelDetail active = this._activeVoiceChannel ?? this.CreateActiveVoiceChannelFromJoinedSnapshot();
      if (!this.IsLoggedIn || active == null)
      {
        this.StopVoiceHeartbeat();
      }
      else
      {
        // Skips this beat while the previous one is still outstanding.
        if (Interlocked.Exchange(ref this._voiceHeartbeatInFlight, 1) == 1)
          return;
        try
        {
          if (await this._voiceRealtimeService.HeartbeatAsync(active.Id).ConfigureAwait(false) == false)
          {
            EnqueueOrApply(() =>
            {
              VoiceChannelDetail voiceChannelDetail = this._activeVoiceChannel ?? this.CreateActiveVoiceChannelFromJoinedSnapshot();
              // The channel may have changed while the heartbeat was awaited, so a false answer
              // for the old channel must not clear the new one.
              if (voiceChannelDetail == null || !string.Equals(voiceChannelDetail.Id, active.Id, StringComparison.OrdinalIgnoreCase))
                return;
              this.MarkVoiceChannelLeft(active.Id);
              this.ClearActiveVoiceChannel();
              this.VoiceStatusText = "语音频道连接已失效，请重新加入";
            });
          }
        }
        catch
        {
        }
        finally
        {
          Interlocked.Exchange(ref this._voiceHeartbeatInFlight, 0);
        }
      }
    }

    /// <summary>
    /// Clears the joined flag of the first entry whose id matches; the entry is replaced, not
    /// changed in place.
    /// </summary>
    private void MarkVoiceChannelLeft(string channelId)
    {
      for (int index = 0; index < this.VoiceChannels.Count; ++index)
      {
        if (string.Equals(this.VoiceChannels[index].Id, channelId, StringComparison.OrdinalIgnoreCase))
        {
          this.VoiceChannels[index] = this.VoiceChannels[index].With(currentUserJoined: false);
          this.RaiseVoiceChannelListChanged();
          break;
        }
      }
    }

    /// <summary>
    /// Forces the joined flag on the entry that matches the active channel, in case a server list
    /// omits it.
    /// </summary>
    private VoiceChannel MarkActiveVoiceChannel(VoiceChannel channel)
    {
      return string.Equals(this._activeVoiceChannel?.Id, channel.Id, StringComparison.OrdinalIgnoreCase)
        ? channel.With(currentUserJoined: true)
        : channel;
    }

    /// <summary>
    /// The joined flag in the server list decides. With no joined entry, the active channel is
    /// cleared only if it belongs to this group, so a channel in another group stays active.
    /// Otherwise the joined entry is applied, keeping the SFU data only when it is the same
    /// channel, because list entries carry none.
    /// </summary>
    private void RestoreActiveVoiceChannelFromSnapshot(string groupId, IReadOnlyList<VoiceChannel> channels)
    {
      VoiceChannel voiceChannel = channels.FirstOrDefault(channel => channel.CurrentUserJoined);
      if (voiceChannel == null)
      {
        if (this._activeVoiceChannel != null && string.Equals(this._activeVoiceChannel.GroupId, groupId, StringComparison.OrdinalIgnoreCase))
          this.ClearActiveVoiceChannel();
      }
      else
        this.ApplyActiveVoiceChannel(new VoiceChannelDetail(voiceChannel.With(currentUserJoined: true), voiceChannel.Participants, this._activeVoiceChannel != null && string.Equals(this._activeVoiceChannel.Id, voiceChannel.Id, StringComparison.OrdinalIgnoreCase) ? this._activeVoiceChannel.Sfu : null));
    }

    /// <summary>
    /// Builds an active-channel detail from a list entry flagged as joined; it has no SFU data.
    /// </summary>
    private VoiceChannelDetail CreateActiveVoiceChannelFromJoinedSnapshot()
    {
      VoiceChannel voiceChannel = this.VoiceChannels.FirstOrDefault(channel => channel.CurrentUserJoined);
      return voiceChannel is null ? null : this.HydrateVoiceChannelDetail(new VoiceChannelDetail(voiceChannel, voiceChannel.Participants, null));
    }

    /// <summary>
    /// Returns the realtime connection id only when the server's entry for the current user has
    /// exactly that id (ordinal comparison). If the connection is "A" but the entry shows "B", an
    /// empty id is sent.
    /// </summary>
    private string ResolveVoiceLeaveConnectionId(VoiceChannelDetail active)
    {
      string voiceConnectionId = this._voiceRealtimeService.ConnectionId?.Trim() ?? string.Empty;
      if (string.IsNullOrWhiteSpace(voiceConnectionId))
        return string.Empty;
      string currentUserId = this.CurrentOwnerId;
      VoiceParticipant voiceParticipant = active.Participants.FirstOrDefault(item => !string.IsNullOrWhiteSpace(currentUserId) && string.Equals(item.UserId, currentUserId, StringComparison.OrdinalIgnoreCase));
      return voiceParticipant != null && string.Equals(voiceParticipant.ConnectionId, voiceConnectionId, StringComparison.Ordinal) ? voiceConnectionId : string.Empty;
    }

    /// <summary>
    /// Cancellation is rethrown. Other failures are swallowed without marking the group, so the
    /// next load tries again.
    /// </summary>
    private async Task EnsureGroupMemberProfilesAsync(string groupId, bool force = false, CancellationToken cancellationToken = default)
    {
      if (string.IsNullOrWhiteSpace(groupId))
        return;
      if (!force && this._loadedGroupMemberProfileGroups.Contains(groupId))
        return;
      try
      {
        IReadOnlyList<ImUserProfile> members = await this._imService.GetGroupMembersAsync(groupId, cancellationToken);
        this.RememberUserProfiles(members);
        this._loadedGroupMemberProfileGroups.Add(groupId);
      }
      catch (OperationCanceledException)
      {
        throw;
      }
      catch
      {
      }
    }

    /// <summary>
    /// The same hydrated list is put both into the channel and into the detail, so both show the
    /// same names.
    /// </summary>
    private VoiceChannelDetail HydrateVoiceChannelDetail(VoiceChannelDetail detail)
    {
      var hydratedParticipants = detail.Participants.Select(this.HydrateVoiceParticipant).ToList();
      return new VoiceChannelDetail(detail.Channel.With(participants: hydratedParticipants), hydratedParticipants, detail.Sfu);
    }

    private VoiceChannel HydrateVoiceChannelParticipants(VoiceChannel channel)
    {
      if (channel.Participants.Count == 0)
        return channel;
      return channel.With(participants: channel.Participants.Select(this.HydrateVoiceParticipant).ToList());
    }

    /// <summary>
    /// Resolves the avatar URL, falling back to the raw value. The current user takes the session
    /// nickname and avatar; others take the cached profile name and avatar when one exists, or else
    /// keep their own name.
    /// </summary>
    private VoiceParticipant HydrateVoiceParticipant(VoiceParticipant participant)
    {
      string avatarUrl = this._mediaUrlResolver.Resolve(participant.AvatarUrl)?.AbsoluteUri ?? participant.AvatarUrl;
      PublicUser user = this._sessionService.CurrentSession.User;
      if (user != null && !string.IsNullOrWhiteSpace(user.Id) && string.Equals(participant.UserId, user.Id, StringComparison.OrdinalIgnoreCase))
        return participant.WithProfile(user.Nickname, this.AvatarImageUrl ?? this._mediaUrlResolver.Resolve(user.AvatarUrl)?.AbsoluteUri ?? avatarUrl);
      ImUserProfile imUserProfile;
      return !this._imUserProfiles.TryGetValue(participant.UserId, out imUserProfile) ? participant.WithProfile(participant.UserName, avatarUrl) : participant.WithProfile(imUserProfile.DisplayName, imUserProfile.AvatarUrl ?? avatarUrl);
    }

    /// <summary>
    /// Ignores blank ids. A known channel is replaced in place and keeps its position; a new one is
    /// appended, and then the whole list is re-sorted by SortOrder and then by Name,
    /// case-insensitively.
    /// </summary>
    private void UpsertVoiceChannel(VoiceChannel channel)
    {
      if (string.IsNullOrWhiteSpace(channel.Id))
        return;
      channel = this.HydrateVoiceChannelParticipants(channel);
      channel = this.MarkActiveVoiceChannel(channel);
      for (int index = 0; index < this.VoiceChannels.Count; ++index)
      {
        if (string.Equals(this.VoiceChannels[index].Id, channel.Id, StringComparison.OrdinalIgnoreCase))
        {
          this.VoiceChannels[index] = channel;
          this.RaiseVoiceChannelListChanged();
          return;
        }
      }
      this.VoiceChannels.Add(channel);
      List<VoiceChannel> list = this.VoiceChannels.OrderBy(item => item.SortOrder).ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();
      this.VoiceChannels.Clear();
      foreach (VoiceChannel voiceChannel in list)
        this.VoiceChannels.Add(voiceChannel);
      this.RaiseVoiceChannelListChanged();
    }

    /// <summary>
    /// If the removed channel was active, the local voice state is cleared and a status text
    /// explains that the channel ended.
    /// </summary>
    private void RemoveVoiceChannel(string channelId)
    {
      VoiceChannel voiceChannel = this.VoiceChannels.FirstOrDefault(channel => string.Equals(channel.Id, channelId, StringComparison.OrdinalIgnoreCase));
      if (voiceChannel == null)
        return;
      this.VoiceChannels.Remove(voiceChannel);
      if (string.Equals(this._activeVoiceChannel?.Id, channelId, StringComparison.OrdinalIgnoreCase))
      {
        this.ClearActiveVoiceChannel();
        this.VoiceStatusText = "当前频道已结束";
      }
      this.RaiseVoiceChannelListChanged();
    }

    private void RaiseVoiceChannelListChanged()
    {
      this.RaisePropertyChanged("HasVoiceChannels");
      this.RaisePropertyChanged("HasJoinedVoiceChannel");
      this.JoinVoiceChannelCommand.RaiseCanExecuteChanged();
      this.LeaveVoiceChannelCommand.RaiseCanExecuteChanged();
    }

    private void RaiseVoiceStateChanged()
    {
      this.RaisePropertyChanged("HasActiveVoiceChannel");
      this.RaisePropertyChanged("HasJoinedVoiceChannel");
      this.RaisePropertyChanged("ActiveVoiceChannelTitle");
      this.RaisePropertyChanged("ActiveVoiceChannelSubtitle");
      this.RaisePropertyChanged("IsVoiceMutedBySelf");
      this.RaisePropertyChanged("IsVoiceDeafened");
      this.RaisePropertyChanged("VoiceMuteButtonText");
      this.RaisePropertyChanged("VoiceDeafenButtonText");
      this.JoinVoiceChannelCommand.RaiseCanExecuteChanged();
      this.LeaveVoiceChannelCommand.RaiseCanExecuteChanged();
      this.ToggleVoiceMuteCommand.RaiseCanExecuteChanged();
      this.ToggleVoiceDeafenCommand.RaiseCanExecuteChanged();
      this.SelectVoiceInputDeviceCommand.RaiseCanExecuteChanged();
      this.SelectVoiceOutputDeviceCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Needs a private conversation selection; the returned session becomes the active call, which
    /// starts the timer and the polling.
    /// </summary>
    private async Task StartPrivateCallAsync()
    {
      ImListItem conversation = this.SelectedImItem;
      if (conversation == null || !this.CanStartPrivateCall)
        return;
      try
      {
        this.SetActivePrivateCall(await this._imService.StartPrivateCallAsync(conversation));
        this.ImStatusText = "Voice call started.";
      }
      catch (Exception ex)
      {
        this.ImStatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "Voice call failed.";
      }
    }

    /// <summary>
    /// Without a call id the local state is just cleared. Otherwise the server is told, and the
    /// local call is cleared whether or not that succeeds.
    /// </summary>
    private async Task EndPrivateCallAsync()
    {
      string callId = this._activePrivateCall?.CallId;
      if (string.IsNullOrWhiteSpace(callId))
      {
        this.ClearActivePrivateCall();
      }
      else
      {
        try
        {
          await this._imService.EndPrivateCallAsync(callId);
        }
        catch (Exception ex)
        {
          this.ImStatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "Voice call end failed.";
        }
        finally
        {
          this.ClearActivePrivateCall();
        }
      }
    }

    /// <summary>
    /// The connect time is set only when the call is already connected; the rest comes from later
    /// polling through UpdateActivePrivateCall.
    /// </summary>
    private void SetActivePrivateCall(PrivateCallSession call)
    {
      this._activePrivateCall = call;
      this._privateCallConnectedAt = call.IsConnected ? DateTime.Now : null;
      this.PrivateCallStatusText = call.IsConnected ? "通话中" : "等待对方接听";
      this.PrivateCallDurationText = "00:00";
      this.RaisePrivateCallStateChanged();
      this.StartPrivateCallDurationTimer();
      this.StartPrivateCallStatusPolling(call.CallId);
    }

    /// <summary>
    /// The connect time is recorded the first time a poll reports the call connected. A "ringing"
    /// status shows the waiting text, and any other status is shown as it arrives.
    /// </summary>
    private void UpdateActivePrivateCall(PrivateCallSession call)
    {
      this._activePrivateCall = call;
      if (call.IsConnected)
      {
        if (!this._privateCallConnectedAt.HasValue)
          this._privateCallConnectedAt = DateTime.Now;
        this.PrivateCallStatusText = "通话中";
        this.UpdatePrivateCallDurationText();
      }
      else
        this.PrivateCallStatusText = call.Status.Equals("ringing", StringComparison.OrdinalIgnoreCase) ? "等待对方接听" : call.Status;
      this.RaisePrivateCallStateChanged();
    }

    /// <summary>
    /// Cancels the polling loop and drops the timer. Opening another conversation and logging out
    /// pass false to keep their own status text.
    /// </summary>
    private void ClearActivePrivateCall(bool updateStatusText = true)
    {
      this._privateCallStatusCts?.Cancel();
      this._privateCallStatusCts?.Dispose();
      this._privateCallStatusCts = null;
      this._privateCallDurationTimer?.Stop();
      this._privateCallDurationTimer = null;
      this._activePrivateCall = null;
      this._privateCallConnectedAt = null;
      this.PrivateCallDurationText = "00:00";
      this.PrivateCallStatusText = string.Empty;
      if (updateStatusText)
        this.ImStatusText = "Voice call ended.";
      this.RaisePrivateCallStateChanged();
    }

    private void RaisePrivateCallStateChanged()
    {
      this.RaisePropertyChanged("HasActivePrivateCall");
      this.RaisePropertyChanged("IsPrivateCallConnected");
      this.RaisePropertyChanged("ShowPrivateMessagesPanel");
      this.RaisePropertyChanged("PrivateCallTitle");
      this.EndPrivateCallCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Without a window dispatcher no timer is created, so the duration text stays at its last
    /// value.
    /// </summary>
    private void StartPrivateCallDurationTimer()
    {
      this._privateCallDurationTimer?.Stop();
      Microsoft.UI.Dispatching.DispatcherQueue dispatcherQueue = App.MainWindowInstance?.DispatcherQueue;
      if (dispatcherQueue == null)
        return;
      this._privateCallDurationTimer = dispatcherQueue.CreateTimer();
      this._privateCallDurationTimer.Interval = TimeSpan.FromSeconds(1.0);
      this._privateCallDurationTimer.Tick += (_, _) => this.UpdatePrivateCallDurationText();
      this._privateCallDurationTimer.Start();
    }

    /// <summary>
    /// Shows minutes and seconds under an hour: 75 s gives "01:15" and 3725 s gives "01:02:05".
    /// </summary>
    private void UpdatePrivateCallDurationText()
    {
      if (!this._privateCallConnectedAt.HasValue)
      {
        this.PrivateCallDurationText = "00:00";
      }
      else
      {
        TimeSpan timeSpan = DateTime.Now - this._privateCallConnectedAt.Value;
        this.PrivateCallDurationText = timeSpan.TotalHours >= 1.0 ? timeSpan.ToString("hh\\:mm\\:ss") : timeSpan.ToString("mm\\:ss");
      }
    }

    /// <summary>
    /// Polls the call status every 2 seconds on a pool thread and applies each result on the UI
    /// thread. A finished call clears the call, which cancels this loop. Other errors are ignored,
    /// so polling continues.
    /// </summary>
    private void StartPrivateCallStatusPolling(string callId)
    {
      this._privateCallStatusCts?.Cancel();
      this._privateCallStatusCts?.Dispose();
      this._privateCallStatusCts = new CancellationTokenSource();
      CancellationToken ct = this._privateCallStatusCts.Token;
      Task.Run(async () =>
      {
        while (!ct.IsCancellationRequested)
        {
          try
          {
            await Task.Delay(TimeSpan.FromSeconds(2.0), ct);
            PrivateCallSession call = await this._imService.GetPrivateCallStatusAsync(callId, ct);
            if (!ct.IsCancellationRequested)
            {
              Microsoft.UI.Dispatching.DispatcherQueue dispatcherQueue = App.MainWindowInstance?.DispatcherQueue;
              // Without a dispatcher the result is applied on the polling thread.
              if (dispatcherQueue != null && !dispatcherQueue.HasThreadAccess)
                dispatcherQueue.TryEnqueue(() =>
                {
                  if (call.IsFinished)
                    this.ClearActivePrivateCall();
                  else
                    this.UpdateActivePrivateCall(call);
                });
              else if (call.IsFinished)
                this.ClearActivePrivateCall();
              else
                this.UpdateActivePrivateCall(call);
            }
            else
              break;
          }
          catch (OperationCanceledException)
          {
            // Cancellation comes from ClearActivePrivateCall or from a newer poll replacing this
            // one.
            break;
          }
          catch
          {
          }
        }
      }, ct);
    }

    /// <summary>
    /// allowHidden is the warm-up path and only fills the list. Otherwise the IM view must be
    /// visible; the call then cancels any warm-up and any older list load, waits for the list gate,
    /// and applies results only while this request is still the newest for the same tab.
    /// </summary>
    public async Task LoadImAsync(
      bool force = false,
      bool allowHidden = false,
      CancellationToken cancellationToken = default)
    {
      if (!allowHidden && !this.IsImSelected)
        return;
      if (allowHidden)
      {
        await this.WarmUpImListAsync(cancellationToken);
        return;
      }
      // A visible load takes priority, so a warm-up in progress is cancelled.
      if (this._isWarmingUpIm)
        this.CancelStartupWarmup();
      ImPanelTab? requestedTab = this.SelectedImTab?.Tab;
      string tabTitle = this.SelectedImTabTitle;
      // For example, returning to a loaded Groups tab shows its items without a new fetch, unless
      // the load is forced.
      if (!force && this._loadedImTab == requestedTab && this.ImItems.Count > 0)
        return;
      // Logged out, the list, messages, snapshots and selection are cleared, and any conversation
      // open is invalidated.
      if (!this.IsLoggedIn)
      {
        this.ImItems.Clear();
        this.ImMessages.Clear();
        this._imTabSnapshots.Clear();
        this.SelectedImListItem = null;
        this.SelectedImItem = null;
        this._loadedImTab = null;
        this._imOpenCts?.Cancel();
        Interlocked.Increment(ref this._imOpenRequestVersion);
        this.ImStatusText = "请先登录后使用聊天功能";
        this.RaiseImItemsStateChanged();
        return;
      }
      this._imListLoadCts?.Cancel();
      // Linked to the caller's token so that either the caller or a newer load can cancel this
      // one.
      CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      this._imListLoadCts = linkedCts;
      int requestVersion = Interlocked.Increment(ref this._imListLoadRequestVersion);
      bool gateAcquired = false;
      try
      {
        this.IsLoadingIm = true;
        this.ImStatusText = "正在加载" + tabTitle + "...";
        // Waits for a cancelled older fetch to release the gate, so two fetches never write the
        // list at the same time.
        await this._imListLoadGate.WaitAsync(linkedCts.Token);
        gateAcquired = true;
        // The check is run again after the fetch: if a newer load started or the tab changed, the
        // fetched items are not applied.
        await this.LoadImItemsCoreAsync(requestedTab, force, linkedCts.Token, () => requestVersion == this._imListLoadRequestVersion && this.SelectedImTab?.Tab == requestedTab);
        if (requestVersion == this._imListLoadRequestVersion && this.SelectedImTab?.Tab == requestedTab)
          this.ImStatusText = this.ImItems.Count == 0 ? "暂无" + tabTitle : $"已加载 {this.ImItems.Count} 条{tabTitle}";
      }
      catch (OperationCanceledException)
      {
      }
      catch (Exception ex)
      {
        // An error from a superseded load does not overwrite the status of the newer one.
        if (requestVersion == this._imListLoadRequestVersion)
          this.ImStatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "IM 数据加载失败。";
        this.RaiseImItemsStateChanged();
        this.RaisePropertyChanged("HasImMessages");
      }
      finally
      {
        if (gateAcquired)
          this._imListLoadGate.Release();
        // Only the load that owns the current token clears IsLoadingIm, so a superseded load does
        // not hide the indicator of a newer one.
        if (this._imListLoadCts == linkedCts)
        {
          this._imListLoadCts = null;
          this.IsLoadingIm = false;
        }
        linkedCts.Dispose();
      }
    }

    /// <summary>
    /// Takes the gate only if it is free at once, so a warm-up never waits behind a visible load,
    /// and a tab that is already filled is kept. Results are applied without a staleness check, and
    /// errors other than cancellation are swallowed.
    /// </summary>
    private async Task WarmUpImListAsync(CancellationToken cancellationToken)
    {
      // WaitAsync(0) returns false at once when the gate is held.
      if (this._isWarmingUpIm || this.IsLoadingIm || !this.IsLoggedIn || !await this._imListLoadGate.WaitAsync(0, cancellationToken))
        return;
      try
      {
        this._isWarmingUpIm = true;
        // A tab already loaded with items is left as it is.
        if (this._loadedImTab == this.SelectedImTab?.Tab && this.ImItems.Count > 0)
          return;
        await this.LoadImItemsCoreAsync(this.SelectedImTab?.Tab, false, cancellationToken);
      }
      catch (OperationCanceledException)
      {
        throw;
      }
      catch
      {
      }
      finally
      {
        this._isWarmingUpIm = false;
        this._imListLoadGate.Release();
      }
    }

    /// <summary>
    /// The selection is captured before fetching. Conversations merge the backend list with the
    /// cached recent list, and groups and contacts are fetched directly. The results are applied
    /// only if canApply allows: the snapshot and profiles are saved, the list is synced in place,
    /// subscriptions are refreshed, and the previous selection is pointed at its refreshed row.
    /// </summary>
    private async Task LoadImItemsCoreAsync(
      ImPanelTab? requestedTab,
      bool force,
      CancellationToken cancellationToken = default,
      Func<bool> canApply = null)
    {
      string previousSelectedId = this.SelectedImListItem?.Id;
      ImPanelTab? previousSelectedSource = this.SelectedImListItem?.Source;
      ImListItem previousConversation = this.SelectedImItem;
      IReadOnlyList<ImListItem> nextItems;
      if (requestedTab == ImPanelTab.Conversations)
      {
        // The recent list is restored from the cache before merging, so local conversations appear
        // even on the first load.
        await this.RestoreRecentConversationsAsync(cancellationToken);
        try
        {
          nextItems = this.MergeConversationItems(await this._imService.GetConversationsAsync(cancellationToken));
        }
        catch (OperationCanceledException)
        {
          throw;
        }
        catch when (this._recentConversationItems.Count > 0)
        {
          nextItems = this.MergeConversationItems(Array.Empty<ImListItem>());
        }
      }
      else if (requestedTab == ImPanelTab.Groups)
        nextItems = await this._imService.GetGroupsAsync(cancellationToken);
      else if (requestedTab == ImPanelTab.Contacts)
        nextItems = await this._imService.GetContactsAsync(cancellationToken);
      else
        nextItems = Array.Empty<ImListItem>();
      if (canApply == null || canApply())
      {
        if (requestedTab.HasValue)
          this._imTabSnapshots[requestedTab.Value] = nextItems.ToList();
        this.RememberUserProfiles(nextItems);
        // A forced load invalidates any conversation open in progress, so its late results cannot
        // overwrite what the refreshed list shows.
        if (force)
        {
          this._imOpenCts?.Cancel();
          Interlocked.Increment(ref this._imOpenRequestVersion);
        }
        this.SyncImItems(nextItems);
        this._imRealtimeService.SyncSubscriptionsAsync(this.GetRealtimeSubscriptionItems(this.SelectedImItem), this.SelectedImItem);
        // The highlighted row is matched by source and id; if it is missing from the new list it
        // becomes null.
        if (!string.IsNullOrWhiteSpace(previousSelectedId) && previousSelectedSource.HasValue)
        {
          this.SelectedImListItem = this.ImItems.FirstOrDefault(item => item.Source == previousSelectedSource && string.Equals(item.Id, previousSelectedId, StringComparison.OrdinalIgnoreCase));
        }
        // The open conversation takes its refreshed row when present and otherwise stays as it
        // was, so a conversation from another tab stays open.
        if (previousConversation != null)
        {
          ImListItem refreshedConversation = this.ImItems.FirstOrDefault(item => MainViewModel.IsSameConversation(item, previousConversation));
          this.SelectedImItem = refreshedConversation ?? previousConversation;
          this.LoadVoiceChannelsForSelectionAsync(false);
        }
        this._loadedImTab = requestedTab;
        this.RaiseImItemsStateChanged();
        this.RaisePropertyChanged("HasImMessages");
      }
    }

    /// <summary>
    /// Returns false when the tab has never been fetched, and the caller then marks the list as not
    /// loaded.
    /// </summary>
    private bool TryApplyImTabSnapshot(ImPanelTab tab)
    {
      List<ImListItem> snapshot;
      if (!this._imTabSnapshots.TryGetValue(tab, out snapshot))
        return false;
      this.RememberUserProfiles(snapshot);
      this.SyncImItems(snapshot);
      this._loadedImTab = tab;
      this.RaiseImItemsStateChanged();
      return true;
    }

    /// <summary>
    /// Diffs in place so that row instances and selection stay stable. For example, current [A, B,
    /// C] and next [C, A, D]: B is removed, giving [A, C]; C moves to index 0, giving [C, A]; A is
    /// already in place; D is inserted at index 2, giving [C, A, D].
    /// </summary>
    private void SyncImItems(IReadOnlyList<ImListItem> nextItems)
    {
      // Walks backwards so that removals do not shift the indexes still to be checked.
      for (int index = this.ImItems.Count - 1; index >= 0; --index)
      {
        if (!nextItems.Any(item => MainViewModel.IsSameConversation(item, this.ImItems[index])))
          this.ImItems.RemoveAt(index);
      }
      for (int nextIndex = 0; nextIndex < nextItems.Count; ++nextIndex)
      {
        ImListItem nextItem = nextItems[nextIndex];
        int currentIndex = this.FindImItemIndex(nextItem);
        if (currentIndex < 0)
        {
          this.ImItems.Insert(nextIndex, nextItem);
        }
        else
        {
          ImListItem imItem = this.ImItems[currentIndex];
          // A new instance with the same visible content is not swapped in, so no needless row
          // refresh is raised.
          if (!ReferenceEquals(imItem, nextItem) && !MainViewModel.IsSameImListItemContent(imItem, nextItem))
            this.ImItems[currentIndex] = nextItem;
          if (currentIndex != nextIndex)
            this.ImItems.Move(currentIndex, nextIndex);
        }
      }
    }

    private void RaiseImItemsStateChanged()
    {
      this.RaisePropertyChanged("HasImItems");
      this.RaisePropertyChanged("ShowImEmptyState");
    }

    private int FindImItemIndex(ImListItem item)
    {
      for (int index = 0; index < this.ImItems.Count; ++index)
      {
        if (MainViewModel.IsSameConversation(this.ImItems[index], item))
          return index;
      }
      return -1;
    }

    /// <summary>
    /// Compares the displayed fields only: title and subtitle by exact ordinal comparison, and
    /// avatar and peer id case-insensitively.
    /// </summary>
    private static bool IsSameImListItemContent(ImListItem left, ImListItem right)
    {
      return string.Equals(left.Title, right.Title, StringComparison.Ordinal) && string.Equals(left.Subtitle, right.Subtitle, StringComparison.Ordinal) && string.Equals(left.AvatarUrl, right.AvatarUrl, StringComparison.OrdinalIgnoreCase) && left.UnreadCount == right.UnreadCount && left.UpdatedAt == right.UpdatedAt && string.Equals(left.PeerUserId, right.PeerUserId, StringComparison.OrdinalIgnoreCase);
    }

    private void ToggleTheme() => this.IsDarkTheme = !this.IsDarkTheme;

    private void OpenLogin()
    {
      if (this.IsLoggedIn)
        return;
      this._openLoginOverlay();
    }

    /// <summary>
    /// Leaves voice while the session is still valid, because the leave helper returns early once
    /// logged out; RefreshUserState then clears all the per-user state.
    /// </summary>
    private async Task LogoutAsync()
    {
      this.CancelStartupWarmup();
      await this.LeaveActiveVoiceChannelForShutdownAsync(CancellationToken.None);
      await this._sessionService.LogoutAsync();
      this.RefreshUserState();
    }

    /// <summary>
    /// One 5-second token is shared by the voice leave and both realtime stops, and a failure in
    /// one stop does not skip the other.
    /// </summary>
    public async Task ShutdownAsync()
    {
      this.CancelStartupWarmup();
      CancellationTokenSource shutdownCts = new CancellationTokenSource(TimeSpan.FromSeconds(VoiceShutdownTimeoutSeconds));
      try
      {
        await this.LeaveActiveVoiceChannelForShutdownAsync(shutdownCts.Token);

        try
        {
          await this._imRealtimeService.StopAsync(shutdownCts.Token);
        }
        catch
        {
        }
        try
        {
          await this._voiceRealtimeService.StopAsync(shutdownCts.Token);
        }
        catch
        {
        }
      }
      finally
      {
        shutdownCts?.Dispose();
      }
    }

    /// <summary>
    /// The heartbeat is stopped first so that it cannot send during the leave. The local channel is
    /// marked left and cleared even when the server leave fails.
    /// </summary>
    private async Task LeaveActiveVoiceChannelForShutdownAsync(CancellationToken cancellationToken)
    {
      this.StopVoiceHeartbeat();
      if (!this.IsLoggedIn)
        return;

      // Logout and shutdown find the channel the same three ways as leave, so a join known only to
      // the server is left too. A server that cannot say leaves nothing known to leave, and logout
      // and shutdown go on.
      VoiceChannelDetail active;
      try
      {
        active = this._activeVoiceChannel ?? this.CreateActiveVoiceChannelFromJoinedSnapshot() ?? await this._voiceService.GetCurrentChannelAsync(cancellationToken);
      }
      catch
      {
        return;
      }
      if (active == null)
        return;

      try
      {
        await this._voiceService.LeaveAsync(active.Id, this.ResolveVoiceLeaveConnectionId(active), cancellationToken);
      }
      catch
      {
      }
      this.MarkVoiceChannelLeft(active.Id);

      this.ClearActiveVoiceChannel();
    }

    /// <summary>
    /// The history save is not awaited, so the detail window opens at once.
    /// </summary>
    private void OpenFeedItem(TimelineItem item)
    {
      if (item == null)
        return;
      this.RememberBrowsingHistoryAsync(item);
      this._openContentDetailWindow(item);
    }

    /// <summary>
    /// Loads the first 100 notifications and then refreshes the unread count. silent skips the
    /// loading flag and error text, and logged out clears the list and the count.
    /// </summary>
    public async Task LoadNotificationsAsync(bool force = false, bool silent = false)
    {
      if (this.IsLoadingNotifications)
        return;
      if (!force && this._notificationsLoaded)
        return;
      if (!this.IsLoggedIn)
      {
        this.Notifications.Clear();
        this._notificationsLoaded = false;
        this.RaisePropertyChanged("HasNotifications");
        this.NotificationUnreadCount = 0;
      }
      else
      {
        try
        {
          if (!silent)
            this.IsLoadingNotifications = true;
          NotificationPage notificationPage = await this._notificationService.GetListAsync(0, 100);
          this.Notifications.Clear();
          foreach (NotificationItem notification in notificationPage.Items)
            this.Notifications.Add(notification);
          this._notificationsLoaded = true;
          this.RaisePropertyChanged("HasNotifications");
          await this.RefreshNotificationUnreadCountAsync();
        }
        catch (Exception ex)
        {
          if (!silent)
            this.StatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "通知中心加载失败。";
        }
        finally
        {
          if (!silent)
            this.IsLoadingNotifications = false;
        }
      }
    }

    /// <summary>
    /// Logged out, or on any failure, the count is shown as 0.
    /// </summary>
    private async Task RefreshNotificationUnreadCountAsync()
    {
      if (!this.IsLoggedIn)
        this.NotificationUnreadCount = 0;
      else
      {
        try
        {
          this.NotificationUnreadCount = await this._notificationService.GetUnreadCountAsync();
        }
        catch
        {
          this.NotificationUnreadCount = 0;
        }
      }
    }

    /// <summary>
    /// After marking all read, a forced reload shows the new state and unread count.
    /// </summary>
    private async Task MarkAllNotificationsReadAsync()
    {
      if (!this.IsLoggedIn)
        return;
      try
      {
        await this._notificationService.MarkAllReadAsync();
        await this.LoadNotificationsAsync(true);
      }
      catch (Exception ex)
      {
        this.StatusText = ex is RennofenApiException rennofenApiException ? rennofenApiException.Message : "通知中心操作失败。";
      }
    }

    /// <summary>
    /// async void because it is a command handler. Only unread items are marked read and reloaded,
    /// errors are ignored, and nothing is opened.
    /// </summary>
    private async void OpenNotification(NotificationItem item)
    {
      if (item == null)
        return;
      if (!item.IsRead)
      {
        try
        {
          await this._notificationService.MarkReadAsync(item.Id);
          await this.LoadNotificationsAsync(true);
        }
        catch
        {
        }
      }
    }

    private void OnSessionChanged(object sender, EventArgs e) => this.RefreshUserState();

    /// <summary>
    /// Runs on start-up and on every session change. A new user id clears the profile caches.
    /// Logging out stops both realtime services without awaiting and clears every per-user list,
    /// selection, call and channel. Finally it refreshes the unread count, reloads the IM list if
    /// it is visible, and schedules the warm-up.
    /// </summary>
    private void RefreshUserState()
    {
      this.AvatarImageUrl = this._mediaUrlResolver.Resolve(this._sessionService.CurrentSession.User?.AvatarUrl)?.AbsoluteUri;
      string currentOwnerId = this.CurrentOwnerId;
      // Case-insensitive, so a change only in the case of the id keeps the caches.
      if (!string.Equals(this._userProfileOwnerId, currentOwnerId, StringComparison.OrdinalIgnoreCase))
      {
        this._imUserProfiles.Clear();
        this._loadedGroupMemberProfileGroups.Clear();
        this._userProfileOwnerId = currentOwnerId;
        this._personalCenterLoaded = false;
      }
      // Runs after the avatar is resolved, so the current user's profile uses that avatar.
      this.RememberCurrentUserProfile();
      this.RaisePropertyChanged("IsLoggedIn");
      this.RaisePropertyChanged("IsLoggedOut");
      this.RaisePropertyChanged("IsSessionBusy");
      this.RaisePropertyChanged("NotificationStatusText");
      this.RaisePropertyChanged("DisplayName");
      this.RaisePropertyChanged("UserLevelText");
      this.RaisePropertyChanged("UserLevelTitle");
      this.RaisePropertyChanged("AvatarFallback");
      this.OpenLoginCommand.RaiseCanExecuteChanged();
      this.LogoutCommand.RaiseCanExecuteChanged();
      this.MarkAllNotificationsReadCommand.RaiseCanExecuteChanged();
      if (!this.IsLoggedIn)
      {
        this.CancelStartupWarmup();
        this._imRealtimeService.StopAsync();
        this._voiceRealtimeService.StopAsync();
        this.ImItems.Clear();
        this.ImMessages.Clear();
        this.VoiceChannels.Clear();
        this._recentConversationItems.Clear();
        this._imTabSnapshots.Clear();
        this._imUserProfiles.Clear();
        this._loadedGroupMemberProfileGroups.Clear();
        this._userProfileOwnerId = string.Empty;
        this._recentConversationOwnerId = string.Empty;
        this._loadedRecentConversationOwnerId = string.Empty;
        this.Notifications.Clear();
        this.BrowsingHistoryItems.Clear();
        this.FavoriteSnapshotItems.Clear();
        this._personalCenterLoaded = false;
        this.RaiseBrowsingCenterStateChanged();
        this._notificationsLoaded = false;
        this.SelectedImListItem = null;
        this.SelectedImItem = null;
        this.ClearActivePrivateCall(false);
        this.ClearActiveVoiceChannel();
        this.VoiceStatusText = "选择域群后可加入频道语音";
        this._imOpenCts?.Cancel();
        // Invalidates any conversation open still running for the previous user.
        Interlocked.Increment(ref this._imOpenRequestVersion);
        this.ImStatusText = "请先登录后使用聊天功能";
        this.RaiseImItemsStateChanged();
        this.RaisePropertyChanged("HasImMessages");
        this.RaiseVoiceChannelListChanged();
      }
      // Not awaited, so the count updates after this method returns.
      this.RefreshNotificationUnreadCountAsync();
      if (this.IsLoggedIn && this.IsImSelected)
        this.LoadImAsync();
      if (!this.IsLoggedIn)
        return;
      // ScheduleStartupWarmup ignores repeat calls for the same user, so frequent session events
      // do not restart it.
      this.ScheduleStartupWarmup();
    }

    /// <summary>
    /// Clearing the owner lets the next ScheduleStartupWarmup start a fresh warm-up, even for the
    /// same user.
    /// </summary>
    private void CancelStartupWarmup()
    {
      this._startupWarmupCts?.Cancel();
      this._startupWarmupCts?.Dispose();
      this._startupWarmupCts = null;
      this._startupWarmupOwnerId = string.Empty;
    }

    /// <summary>
    /// Runs once per user: a second call for the same owner does nothing, while a different owner
    /// cancels the old warm-up and starts a new one.
    /// </summary>
    private void ScheduleStartupWarmup()
    {
      string currentOwnerId = this.CurrentOwnerId;
      if (!this.IsLoggedIn || string.IsNullOrWhiteSpace(currentOwnerId))
        return;
      if (string.Equals(this._startupWarmupOwnerId, currentOwnerId, StringComparison.OrdinalIgnoreCase))
        return;
      this._startupWarmupCts?.Cancel();
      this._startupWarmupCts?.Dispose();
      this._startupWarmupCts = new CancellationTokenSource();
      this._startupWarmupOwnerId = currentOwnerId;
      this.WarmUpAfterStartupAsync(currentOwnerId, this._startupWarmupCts.Token);
    }

    /// <summary>
    /// Timeline: wait 1500 ms, load notifications silently, pause 250 ms, fill the IM list hidden,
    /// cache recent messages, pause 250 ms, then load stickers silently. The owner is checked again
    /// before each step, and all errors end the warm-up quietly.
    /// </summary>
    private async Task WarmUpAfterStartupAsync(string ownerId, CancellationToken cancellationToken)
    {
      try
      {
        await Task.Delay(StartupWarmupDelayMs, cancellationToken);
        if (!this.IsSameWarmupOwner(ownerId))
          return;
        await this.LoadNotificationsAsync(silent: true);
        await this.DelayWarmupStepAsync(cancellationToken);
        if (!this.IsSameWarmupOwner(ownerId))
          return;
        await this.LoadImAsync(allowHidden: true, cancellationToken: cancellationToken);
        await this.WarmUpRecentImMessagesAsync(ownerId, cancellationToken);
        await this.DelayWarmupStepAsync(cancellationToken);
        if (!this.IsSameWarmupOwner(ownerId))
          return;
        await this.LoadImStickersAsync(true);
      }
      catch (OperationCanceledException)
      {
      }
      catch
      {
      }
    }

    private async Task DelayWarmupStepAsync(CancellationToken cancellationToken)
    {
      await Task.Delay(StartupWarmupStepDelayMs, cancellationToken);
    }

    /// <summary>
    /// The user must still be logged in, the warm-up must not have been replaced, and the session
    /// user must be the same one.
    /// </summary>
    private bool IsSameWarmupOwner(string ownerId)
    {
      return this.IsLoggedIn
          && string.Equals(this._startupWarmupOwnerId, ownerId, StringComparison.OrdinalIgnoreCase)
          && string.Equals(this.CurrentOwnerId, ownerId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the first three private or contact rows and fetches a first page only for those with
    /// an empty cache, pausing 250 ms between them. It stops as soon as the user changes.
    /// </summary>
    private async Task WarmUpRecentImMessagesAsync(string ownerId, CancellationToken cancellationToken)
    {
      List<ImListItem> list = this.ImItems.Where(item => item.Source is ImPanelTab.Conversations or ImPanelTab.Contacts).Take(StartupImConversationWarmupCount).ToList();
      foreach (ImListItem conversation in list)
      {
        cancellationToken.ThrowIfCancellationRequested();
        if (this.IsSameWarmupOwner(ownerId))
        {
          try
          {
            IReadOnlyList<ImMessage> cachedMessages = await this._imCacheService.LoadMessagesAsync(ownerId, conversation, cancellationToken);
            // Conversations that already have cached messages are skipped, so the warm-up does not
            // refetch them.
            if (cachedMessages.Count <= 0)
            {
              List<ImMessage> messages = (await this._imService.GetMessagesAsync(conversation, InitialImMessagePageSize, cancellationToken)).Select(this.NormalizeImMessageOwnership).ToList();
              this.RememberUserProfiles(messages);
              await this._imCacheService.SaveMessagesAsync(ownerId, conversation, messages, cancellationToken);
            }
          }
          catch (OperationCanceledException)
          {
            throw;
          }
          catch
          {
          }
          await this.DelayWarmupStepAsync(cancellationToken);
        }
        else
          break;
      }
    }

    /// <summary>
    /// Realtime events may arrive on another thread, so they are applied on the UI thread when one
    /// exists.
    /// </summary>
    private void OnImRealtimeMessageReceived(object sender, ImRealtimeMessageReceivedEventArgs e)
    {
      Microsoft.UI.Dispatching.DispatcherQueue dispatcherQueue = App.MainWindowInstance?.DispatcherQueue;
      if (dispatcherQueue != null && !dispatcherQueue.HasThreadAccess)
        dispatcherQueue.TryEnqueue(() => this.ApplyRealtimeMessage(e));
      else
        this.ApplyRealtimeMessage(e);
    }

    /// <summary>
    /// A message for the open conversation is appended unless already present, cached and marked
    /// read, none of it awaited. A message for a known list row is cached. The row's preview is
    /// updated, counting it as unread only when the conversation is not open. A message for an
    /// unknown row in the current tab forces a list reload.
    /// </summary>
    private void ApplyRealtimeMessage(ImRealtimeMessageReceivedEventArgs e)
    {
      ImMessage message = this.NormalizeImMessageOwnership(e.Message);
      ImListItem conversation = this.FindConversationForRealtimeMessage(e);
      bool isActiveConversation = this.SelectedImItem != null && this.SelectedImItem.Source == e.Scope && string.Equals(this.SelectedImItem.Id, e.TargetId, StringComparison.OrdinalIgnoreCase);
      if (isActiveConversation && this.AppendImMessageIfMissing(message))
      {
        this.RaisePropertyChanged("HasImMessages");
        if (this.SelectedImItem != null)
        {
          this._imCacheService.AppendMessageAsync(this.CurrentOwnerId, this.SelectedImItem, message);
          this._imService.MarkReadAsync(this.SelectedImItem);
        }
      }
      else if (conversation != null)
        this._imCacheService.AppendMessageAsync(this.CurrentOwnerId, conversation, message);
      if (conversation != null)
      {
        this.UpdateImListPreview(conversation, message, !isActiveConversation);
        return;
      }
      // For example, a message for a group that is not in the Groups list reloads that tab so the
      // group appears.
      if (e.Scope == this.SelectedImTab?.Tab)
        this.LoadImAsync(true);
    }

    /// <summary>
    /// Channel updates apply only while their group is the open conversation.
    /// </summary>
    private void OnVoiceChannelChanged(object sender, VoiceChannelChangedEventArgs e)
    {
      EnqueueOrApply(() =>
      {
        if (this.SelectedImItem?.Source == ImPanelTab.Groups && string.Equals(this.SelectedImItem.Id, e.Channel.GroupId, StringComparison.OrdinalIgnoreCase))
          this.UpsertVoiceChannel(e.Channel);
      });
    }

    private void OnVoiceChannelDeleted(object sender, VoiceChannelDeletedEventArgs e)
    {
      EnqueueOrApply(() =>
      {
        if (this.SelectedImItem?.Source == ImPanelTab.Groups && string.Equals(this.SelectedImItem.Id, e.GroupId, StringComparison.OrdinalIgnoreCase))
          this.RemoveVoiceChannel(e.ChannelId);
      });
    }

    /// <summary>
    /// The list is updated only for the open group, but the active channel detail is refreshed even
    /// when another conversation is open.
    /// </summary>
    private void OnVoicePresenceChanged(object sender, VoicePresenceChangedEventArgs e)
    {
      EnqueueOrApply(() =>
      {
        if (this.SelectedImItem?.Source == ImPanelTab.Groups && string.Equals(this.SelectedImItem.Id, e.Channel.GroupId, StringComparison.OrdinalIgnoreCase))
          this.UpsertVoiceChannel(e.Channel.Channel.With(participants: e.Channel.Participants));
        if (!string.Equals(this._activeVoiceChannel?.Id, e.Channel.Id, StringComparison.OrdinalIgnoreCase))
          return;
        this.ApplyActiveVoiceChannel(e.Channel);
      });
    }

    /// <summary>
    /// Acts only when this user is removed from the active channel, and clears local state only;
    /// the server has already removed the user.
    /// </summary>
    private void OnVoiceParticipantKicked(object sender, VoiceParticipantKickedEventArgs e)
    {
      EnqueueOrApply(() =>
      {
        if (!string.Equals(this.CurrentOwnerId, e.UserId, StringComparison.OrdinalIgnoreCase) || !string.Equals(this._activeVoiceChannel?.Id, e.ChannelId, StringComparison.OrdinalIgnoreCase))
          return;
        this.ClearActiveVoiceChannel();
        this.VoiceStatusText = "你已被移出频道语音";
      });
    }

    /// <summary>
    /// Runs the action inline on the UI thread or when there is no main window, and otherwise
    /// queues it; a failed enqueue drops the action.
    /// </summary>
    private static void EnqueueOrApply(Action action)
    {
      Microsoft.UI.Dispatching.DispatcherQueue dispatcherQueue = App.MainWindowInstance?.DispatcherQueue;
      if (dispatcherQueue != null && !dispatcherQueue.HasThreadAccess)
        dispatcherQueue.TryEnqueue(() => action());
      else
        action();
    }

    /// <summary>
    /// Prefers the open conversation, which may come from another tab, and then a matching row in
    /// the visible list.
    /// </summary>
    private ImListItem FindConversationForRealtimeMessage(
      ImRealtimeMessageReceivedEventArgs e)
    {
      return this.SelectedImItem != null && this.SelectedImItem.Source == e.Scope && string.Equals(this.SelectedImItem.Id, e.TargetId, StringComparison.OrdinalIgnoreCase) ? this.SelectedImItem : this.ImItems.FirstOrDefault(item => item.Source == e.Scope && string.Equals(item.Id, e.TargetId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Updates the recent list first, which persists private conversations. A visible row is
    /// rebuilt with the new preview and time and moved to the top. A row that is missing is added
    /// only when the Conversations tab is shown and the conversation is in the recent list.
    /// </summary>
    private void UpdateImListPreview(
      ImListItem conversation,
      ImMessage message,
      bool incrementUnread = false)
    {
      this.UpsertRecentConversation(conversation, message, incrementUnread);
      int index = -1;
      for (int i = 0; i < this.ImItems.Count; ++i)
      {
        if (this.ImItems[i].Source == conversation.Source && string.Equals(this.ImItems[i].Id, conversation.Id, StringComparison.OrdinalIgnoreCase))
        {
          index = i;
          break;
        }
      }
      if (index < 0)
      {
        if (this.SelectedImTab?.Tab == ImPanelTab.Conversations && this._recentConversationItems.FirstOrDefault(item => MainViewModel.IsSameConversation(item, conversation)) != null)
        {
          this.SyncImItems(this.MergeConversationItems(this.ImItems.ToList()));
          this.RaiseImItemsStateChanged();
        }
      }
      else
      {
        ImListItem imItem = this.ImItems[index];
        // An incoming message for a closed row with 3 unread gives 4; a message sent by this user,
        // or one in the open conversation, resets the count to 0.
        int unreadCount = incrementUnread ? imItem.UnreadCount + 1 : 0;
        // A message without a send time is stamped with the current local time.
        ImListItem imListItem = new ImListItem(imItem.Id, imItem.Source, imItem.Title, MainViewModel.GetMessagePreview(message), imItem.AvatarUrl, unreadCount, message.SendTime == new DateTime() ? DateTime.Now : message.SendTime, imItem.PeerUserId);
        this.ImItems.RemoveAt(index);
        this.ImItems.Insert(0, imListItem);
        // The selection is moved to the new row instance so that it stays highlighted and open.
        if (this.SelectedImListItem != null && this.SelectedImListItem.Source == imItem.Source && string.Equals(this.SelectedImListItem.Id, imItem.Id, StringComparison.OrdinalIgnoreCase))
        {
          this.SelectedImListItem = imListItem;
          this.SelectedImItem = imListItem;
        }
        this.RaiseImItemsStateChanged();
      }
    }

    /// <summary>
    /// Only private and contact conversations are updated; groups are left unchanged. The zero
    /// count is written to the visible list, the persisted recent list and every tab snapshot.
    /// </summary>
    private void MarkConversationReadLocally(ImListItem conversation)
    {
      switch (conversation.Source)
      {
        case ImPanelTab.Conversations:
        case ImPanelTab.Contacts:
          ImListItem readConversation = MainViewModel.WithUnreadCount(conversation, 0);
          this.ReplaceVisibleConversation(readConversation);
          this.ReplaceRecentConversationUnread(readConversation);
          this.ReplaceSnapshotConversationUnread(readConversation);
          break;
      }
    }

    /// <summary>
    /// When the row is not visible, the selected objects are still updated so the open conversation
    /// shows zero unread.
    /// </summary>
    private void ReplaceVisibleConversation(ImListItem conversation)
    {
      int index = this.FindImItemIndex(conversation);
      if (index >= 0)
      {
        ImListItem imItem = MainViewModel.WithUnreadCount(this.ImItems[index], 0);
        if (!MainViewModel.IsSameImListItemContent(this.ImItems[index], imItem))
          this.ImItems[index] = imItem;
        if (this.SelectedImListItem != null && MainViewModel.IsSameConversation(this.SelectedImListItem, imItem))
          this.SelectedImListItem = imItem;
        if (this.SelectedImItem != null && MainViewModel.IsSameConversation(this.SelectedImItem, imItem))
          this.SelectedImItem = imItem;
        this.RaiseImItemsStateChanged();
      }
      else
      {
        if (this.SelectedImListItem != null && MainViewModel.IsSameConversation(this.SelectedImListItem, conversation))
          this.SelectedImListItem = MainViewModel.WithUnreadCount(this.SelectedImListItem, 0);
        if (this.SelectedImItem == null || !MainViewModel.IsSameConversation(this.SelectedImItem, conversation))
          return;
        this.SelectedImItem = MainViewModel.WithUnreadCount(this.SelectedImItem, 0);
      }
    }

    /// <summary>
    /// A private conversation missing from the recent list is still saved with zero unread.
    /// </summary>
    private void ReplaceRecentConversationUnread(ImListItem conversation)
    {
      int index = this._recentConversationItems.FindIndex(item => MainViewModel.IsSameConversation(item, conversation));
      if (index >= 0)
      {
        this._recentConversationItems[index] = MainViewModel.WithUnreadCount(this._recentConversationItems[index], 0);
        this._imCacheService.SaveRecentConversationAsync(this.CurrentOwnerId, this._recentConversationItems[index]);
      }
      else
      {
        if (conversation.Source is not (ImPanelTab.Conversations or ImPanelTab.Contacts))
          return;
        this._imCacheService.SaveRecentConversationAsync(this.CurrentOwnerId, MainViewModel.WithUnreadCount(conversation, 0));
      }
    }

    private void ReplaceSnapshotConversationUnread(ImListItem conversation)
    {
      foreach (List<ImListItem> snapshot in this._imTabSnapshots.Values)
      {
        int index = snapshot.FindIndex(item => MainViewModel.IsSameConversation(item, conversation));
        if (index >= 0)
          snapshot[index] = MainViewModel.WithUnreadCount(snapshot[index], 0);
      }
    }

    /// <summary>
    /// Each local recent item either merges into its backend row or is appended, and the result is
    /// sorted newest first. For example, a backend row updated at 10:00 and a local one at 10:05
    /// merge into the local row but keep the backend unread count.
    /// </summary>
    private IReadOnlyList<ImListItem> MergeConversationItems(
      IReadOnlyList<ImListItem> backendItems)
    {
      List<ImListItem> list = backendItems.ToList();
      foreach (ImListItem item in this._recentConversationItems)
      {
        int index = list.FindIndex(existing => MainViewModel.IsSameConversation(existing, item));
        if (index >= 0)
          list[index] = MainViewModel.MergeBackendConversation(list[index], item);
        else
          list.Add(item);
      }
      return list.OrderByDescending(item => item.UpdatedAt).ToList();
    }

    /// <summary>
    /// Restores once per owner: a changed owner resets the in-memory list and snapshots, and the
    /// cache is read only until that owner is marked loaded.
    /// </summary>
    private async Task RestoreRecentConversationsAsync(CancellationToken cancellationToken)
    {
      string ownerId = this.CurrentOwnerId;
      if (string.IsNullOrWhiteSpace(ownerId))
      {
        this._recentConversationItems.Clear();
        this._imTabSnapshots.Clear();
        this._recentConversationOwnerId = string.Empty;
        this._loadedRecentConversationOwnerId = string.Empty;
      }
      else
      {
        if (!string.Equals(this._recentConversationOwnerId, ownerId, StringComparison.OrdinalIgnoreCase))
        {
          this._recentConversationItems.Clear();
          this._imTabSnapshots.Clear();
          this._recentConversationOwnerId = ownerId;
          this._loadedRecentConversationOwnerId = string.Empty;
        }
        if (!string.Equals(this._loadedRecentConversationOwnerId, ownerId, StringComparison.OrdinalIgnoreCase))
        {
          IReadOnlyList<ImListItem> recentConversations = await this._imCacheService.LoadRecentConversationsAsync(ownerId, cancellationToken);
          foreach (ImListItem conversation in recentConversations)
            this.UpsertRecentConversation(conversation, persist: false);
          this._loadedRecentConversationOwnerId = ownerId;
        }
      }
    }

    /// <summary>
    /// Only private and contact conversations of a logged-in user are kept. Without a message the
    /// newer of the stored and given rows wins; with a message a new preview row is built. The row
    /// moves to the front and is persisted unless it is being restored.
    /// </summary>
    private void UpsertRecentConversation(
      ImListItem conversation,
      ImMessage message = null,
      bool incrementUnread = false,
      bool persist = true)
    {
      if (conversation.Source is not (ImPanelTab.Conversations or ImPanelTab.Contacts))
        return;
      string currentOwnerId = this.CurrentOwnerId;
      if (string.IsNullOrWhiteSpace(currentOwnerId))
        return;
      if (!string.Equals(this._recentConversationOwnerId, currentOwnerId, StringComparison.OrdinalIgnoreCase))
      {
        this._recentConversationItems.Clear();
        this._imTabSnapshots.Clear();
        this._recentConversationOwnerId = currentOwnerId;
        this._loadedRecentConversationOwnerId = string.Empty;
      }
      int index = this._recentConversationItems.FindIndex(item => MainViewModel.IsSameConversation(item, conversation));
      ImListItem existing = index >= 0 ? this._recentConversationItems[index] : conversation;
      // Unread rises by one for an incoming message in a closed conversation and resets to 0
      // otherwise; a missing send time becomes the current local time.
      ImListItem updated = message == null ? MainViewModel.NewerConversation(existing, conversation) : new ImListItem(existing.Id, existing.Source, existing.Title, MainViewModel.GetMessagePreview(message), existing.AvatarUrl, incrementUnread ? existing.UnreadCount + 1 : 0, message.SendTime == new DateTime() ? DateTime.Now : message.SendTime, existing.PeerUserId);
      if (index >= 0)
        this._recentConversationItems.RemoveAt(index);
      this._recentConversationItems.Insert(0, updated);
      if (!persist)
        return;
      this._imCacheService.SaveRecentConversationAsync(currentOwnerId, updated);
    }

    /// <summary>
    /// Combines the visible rows, recent conversations and the open one, keeps private and contact
    /// items, and removes duplicates by a case-insensitive "Source:Id" key, keeping the first
    /// occurrence.
    /// </summary>
    private IReadOnlyList<ImListItem> GetRealtimeSubscriptionItems(
      ImListItem activeConversation)
    {
      IEnumerable<ImListItem> source = this.ImItems.Concat(this._recentConversationItems);
      if (activeConversation != null)
        source = source.Append(activeConversation);
      return source.Where(item => item.Source is ImPanelTab.Conversations or ImPanelTab.Contacts).GroupBy(item => string.Format("{0}:{1}", item.Source, item.Id), StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
    }

    /// <summary>
    /// Builds "group title / channel name", using fallback texts when the group is not known or the
    /// channel name is blank.
    /// </summary>
    private string FormatVoiceChannelLocation(string groupId, string channelName)
    {
      string groupTitle = this.ResolveGroupTitle(groupId);
      string name = string.IsNullOrWhiteSpace(channelName) ? "语音频道" : channelName.Trim();
      return (string.IsNullOrWhiteSpace(groupTitle) ? "未知群" : groupTitle) + " / " + name;
    }

    /// <summary>
    /// Returns the first titled group match, in the order of EnumerateKnownImItems, or an empty
    /// string.
    /// </summary>
    private string ResolveGroupTitle(string groupId)
    {
      if (string.IsNullOrWhiteSpace(groupId))
        return string.Empty;
      foreach (ImListItem knownImItem in this.EnumerateKnownImItems())
      {
        if (knownImItem.Source == ImPanelTab.Groups && string.Equals(knownImItem.Id, groupId, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(knownImItem.Title))
          return knownImItem.Title.Trim();
      }
      return string.Empty;
    }

    /// <summary>
    /// Yields the open conversation first, then the highlighted row, then visible rows, recent
    /// conversations and all snapshots, so duplicates may appear.
    /// </summary>
    private IEnumerable<ImListItem> EnumerateKnownImItems()
    {
      if (this.SelectedImItem != null)
        yield return this.SelectedImItem;
      if (this.SelectedImListItem != null)
        yield return this.SelectedImListItem;
      foreach (ImListItem imItem in this.ImItems)
        yield return imItem;
      foreach (ImListItem recentConversationItem in this._recentConversationItems)
        yield return recentConversationItem;
      foreach (ImListItem imListItem in this._imTabSnapshots.Values.SelectMany(items => items))
        yield return imListItem;
    }

    /// <summary>
    /// Two items are the same conversation when their Source matches and their ids match
    /// case-insensitively.
    /// </summary>
    private static bool IsSameConversation(ImListItem left, ImListItem right)
    {
      return left.Source == right.Source && string.Equals(left.Id, right.Id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The later UpdatedAt wins. On a tie, left wins if it has a subtitle, otherwise right. Equal
    /// times with left's subtitle blank return right.
    /// </summary>
    private static ImListItem NewerConversation(ImListItem left, ImListItem right)
    {
      if (right.UpdatedAt > left.UpdatedAt)
        return right;
      return left.UpdatedAt > right.UpdatedAt || !string.IsNullOrWhiteSpace(left.Subtitle) ? left : right;
    }

    /// <summary>
    /// The content comes from whichever row is newer, but the backend's unread count always wins.
    /// </summary>
    private static ImListItem MergeBackendConversation(
      ImListItem backend,
      ImListItem local)
    {
      return MainViewModel.WithUnreadCount(MainViewModel.NewerConversation(backend, local), backend.UnreadCount);
    }

    /// <summary>
    /// Negative counts become 0. The same instance is returned when nothing changes, which lets the
    /// reference checks in SyncImItems skip it.
    /// </summary>
    private static ImListItem WithUnreadCount(ImListItem item, int unreadCount)
    {
      int count = Math.Max(0, unreadCount);
      return item.UnreadCount == count ? item : new ImListItem(item.Id, item.Source, item.Title, item.Subtitle, item.AvatarUrl, count, item.UpdatedAt, item.PeerUserId);
    }

    /// <summary>
    /// Media messages show a fixed tag; text uses PreviewText, falling back to Content when that is
    /// blank.
    /// </summary>
    private static string GetMessagePreview(ImMessage message)
    {
      switch (message.Kind)
      {
        case ImMessageKind.Image:
          return "[Image]";
        case ImMessageKind.Sticker:
          return "[Sticker]";
        case ImMessageKind.Video:
          return "[Video]";
        case ImMessageKind.Voice:
          return "[Voice]";
        case ImMessageKind.File:
          return "[File]";
        default:
          return string.IsNullOrWhiteSpace(message.PreviewText) ? message.Content : message.PreviewText;
      }
    }

    private void RememberCurrentUserProfile()
    {
      PublicUser user = this._sessionService.CurrentSession.User;
      if (user == null || string.IsNullOrWhiteSpace(user.Id))
        return;
      this.RememberUserProfile(new ImUserProfile(user.Id, user.Nickname, this.AvatarImageUrl ?? this._mediaUrlResolver.Resolve(user.AvatarUrl)?.AbsoluteUri));
    }

    /// <summary>
    /// Private conversations use the peer id, contacts fall back to the row id, and group rows are
    /// skipped.
    /// </summary>
    private void RememberUserProfiles(IEnumerable<ImListItem> items)
    {
      foreach (ImListItem imListItem in items)
      {
        string userId;
        switch (imListItem.Source)
        {
          case ImPanelTab.Conversations:
            userId = imListItem.PeerUserId;
            break;
          case ImPanelTab.Contacts:
            userId = imListItem.PeerUserId ?? imListItem.Id;
            break;
          default:
            userId = null;
            break;
        }
        if (!string.IsNullOrWhiteSpace(userId))
          this.RememberUserProfile(new ImUserProfile(userId, imListItem.Title, imListItem.AvatarUrl));
      }
    }

    private void RememberUserProfiles(IEnumerable<ImMessage> messages)
    {
      foreach (ImMessage message in messages)
        this.RememberUserProfile(message);
    }

    private void RememberUserProfiles(IEnumerable<ImUserProfile> profiles)
    {
      foreach (ImUserProfile profile in profiles)
        this.RememberUserProfile(profile);
    }

    private void RememberUserProfile(ImMessage message)
    {
      if (string.IsNullOrWhiteSpace(message.SenderId))
        return;
      this.RememberUserProfile(new ImUserProfile(message.SenderId, message.SenderName, message.SenderAvatarUrl));
    }

    /// <summary>
    /// A new user is stored as given. A known user keeps the old name when the new one is generic
    /// and the old avatar when the new one is blank: "Alice" followed by "Member" keeps "Alice".
    /// </summary>
    private void RememberUserProfile(ImUserProfile profile)
    {
      if (string.IsNullOrWhiteSpace(profile.UserId))
        return;
      ImUserProfile existing;
      if (!this._imUserProfiles.TryGetValue(profile.UserId, out existing))
      {
        this._imUserProfiles[profile.UserId] = profile;
      }
      else
      {
        string displayName = MainViewModel.IsGenericUserName(profile.DisplayName) ? existing.DisplayName : profile.DisplayName;
        string avatarUrl = !string.IsNullOrWhiteSpace(profile.AvatarUrl) ? profile.AvatarUrl : existing.AvatarUrl;
        this._imUserProfiles[profile.UserId] = new ImUserProfile(profile.UserId, displayName, avatarUrl);
      }
    }

    /// <summary>
    /// Blank names and the two placeholder member labels count as generic, compared after trimming
    /// and case-insensitively.
    /// </summary>
    private static bool IsGenericUserName(string value)
    {
      return string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "成员", StringComparison.OrdinalIgnoreCase) || string.Equals(value.Trim(), "Member", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false for a duplicate, which lets realtime handling skip the cache and read marking
    /// for echoes.
    /// </summary>
    private bool AppendImMessageIfMissing(ImMessage message)
    {
      if (this.ImMessages.Any(existing => MainViewModel.IsSameImMessage(existing, message)))
        return false;
      this.RememberUserProfile(message);
      this.ImMessages.Add(message);
      return true;
    }

    /// <summary>
    /// When both messages have ids, only the ids are compared. Otherwise the same sender, kind,
    /// content and file within 5 seconds count as one message: 3 seconds apart match and 6 seconds
    /// apart do not.
    /// </summary>
    private static bool IsSameImMessage(ImMessage existing, ImMessage incoming)
    {
      if (!string.IsNullOrWhiteSpace(existing.Id) && !string.IsNullOrWhiteSpace(incoming.Id))
        return string.Equals(existing.Id, incoming.Id, StringComparison.OrdinalIgnoreCase);
      return string.Equals(existing.SenderId, incoming.SenderId, StringComparison.OrdinalIgnoreCase) && existing.Kind == incoming.Kind && string.Equals(existing.Content, incoming.Content, StringComparison.Ordinal) && string.Equals(existing.FileUrl ?? string.Empty, incoming.FileUrl ?? string.Empty, StringComparison.OrdinalIgnoreCase) && Math.Abs((existing.SendTime - incoming.SendTime).TotalSeconds) <= 5.0;
    }

    /// <summary>
    /// Marks messages as the current user's when the service says so or when the sender id matches.
    /// Such messages get the session nickname and resolved avatar, and a blank sender id is filled
    /// in. Messages from others, or any message while logged out, pass through unchanged.
    /// </summary>
    private ImMessage NormalizeImMessageOwnership(ImMessage message)
    {
      string currentOwnerId = this.CurrentOwnerId;
      bool isMine = message.IsMine || !string.IsNullOrWhiteSpace(currentOwnerId) && string.Equals(message.SenderId, currentOwnerId, StringComparison.OrdinalIgnoreCase);
      if (string.IsNullOrWhiteSpace(currentOwnerId) || !isMine)
        return message;
      PublicUser user = this._sessionService.CurrentSession.User;
      string senderName = string.IsNullOrWhiteSpace(user?.Nickname) ? message.SenderName : user.Nickname;
      string senderAvatarUrl = this._mediaUrlResolver.Resolve(user?.AvatarUrl)?.AbsoluteUri ?? message.SenderAvatarUrl;
      string senderId = string.IsNullOrWhiteSpace(message.SenderId) ? currentOwnerId : message.SenderId;
      return new ImMessage(message.Id, message.TargetId, message.TargetKind, senderId, senderName, senderAvatarUrl, message.Content, message.PreviewText, message.Kind, message.FileUrl, message.SendTime, true);
    }

    private string CurrentOwnerId => this._sessionService.CurrentSession.User?.Id ?? string.Empty;

    /// <summary>
    /// Logged-out browsing data is kept under the fixed owner "local".
    /// </summary>
    private string CurrentBrowsingOwnerId => !string.IsNullOrWhiteSpace(this.CurrentOwnerId) ? this.CurrentOwnerId : "local";

    /// <summary>
    /// Each message is normalized and its sender profile remembered while the list is rebuilt.
    /// </summary>
    private void ReplaceImMessages(IEnumerable<ImMessage> messages)
    {
      this.ImMessages.Clear();
      foreach (ImMessage message in messages)
      {
        ImMessage normalized = this.NormalizeImMessageOwnership(message);
        this.RememberUserProfile(normalized);
        this.ImMessages.Add(normalized);
      }
      this.RaisePropertyChanged("HasImMessages");
    }
  }
}
