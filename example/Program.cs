// A console host that does the host's part for the message-service domain module. It
// loads the module, seeds crowd users and devices from appsettings.json, runs one call for each
// kind of job, prints what came back and stops.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Verto.Vcp.BackgroundJobs;
using Verto.Vcp.IdentityDevice.Devices;
using Verto.Vcp.Modularity;
using EvreVex.Vcp.MessageService;
using EvreVex.Vcp.MessageService.AppNotifications;
using EvreVex.Vcp.MessageService.BackgroundJobs;
using EvreVex.Vcp.MessageService.NotificationSends;
using EvreVex.Vcp.Notifications;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.AddApplication<VcpMessageServiceDomainModule>();
// These bind from their sections when the options are first resolved; a missing section leaves
// each option at its default.
builder.Services.Configure<UserCrowdOptions>(builder.Configuration.GetSection("UserCrowds"));
builder.Services.Configure<NotificationSendProcessorWorkerOptions>(builder.Configuration.GetSection("Vcp:NotificationSends:Workers:Processor"));

using var host = builder.Build();
var services = host.Services;

var deviceRepository = services.GetRequiredService<IDeviceRepository>();
foreach (var device in builder.Configuration.GetSection("Devices").GetChildren())
{
    // Seeding runs before StartAsync, so the devices exist before any hosted worker starts. Each
    // device gets a fresh id. A missing UserId or IsActive key yields Guid.Empty or false, and a
    // missing ApnToken yields null.
    await deviceRepository.InsertAsync(new Device(Guid.NewGuid(), device.GetValue<Guid>("UserId"), device["ApnToken"], device.GetValue<bool>("IsActive")));
}

await host.StartAsync();
// The cast throws InvalidCastException if another IBackgroundJobManager type is registered. The
// concrete type is what offers WaitForIdleAsync below.
var jobs = (BackgroundJobManager)services.GetRequiredService<IBackgroundJobManager>();

// App notification: created, its recipients prepared by the prepare job, then sent by the send job.
var appNotificationId = (await services.GetRequiredService<AppNotificationManager>()
    .CreateAndPrepareNotificationAsync("Welcome", "Hello from the message service", "Members", "Everyone")).Id;
// Waiting until the queue is idle puts the send job behind the prepare job, so the send job finds
// the recipient rows already written.
await jobs.WaitForIdleAsync();
await jobs.EnqueueAsync(new AppNotificationSendJobArgs(appNotificationId));
// This second wait lets the send job finish before the counts are read.
await jobs.WaitForIdleAsync();

var appNotification = await services.GetRequiredService<IAppNotificationRepository>().GetAsync(appNotificationId);
Console.WriteLine($"App notification '{appNotification.Title}': {appNotification.Status}, recipients {appNotification.TotalUsers}, sent {appNotification.SentCount}, succeeded {appNotification.SuccessCount}, failed {appNotification.FailedCount}");
foreach (var row in await services.GetRequiredService<IAppNotificationUserRepository>().GetListByAppNotificationIdAsync(appNotificationId))
{
    // The name is left-aligned in 6 characters and the token in 12, and a row with a null token
    // prints (no device).
    Console.WriteLine($"  {row.UserName,-6} {row.DeviceToken ?? "(no device)",-12} {row.Status}");
}

// Notification send to the crowd, picked up by the processor worker.
var sendId = (await services.GetRequiredService<NotificationSendManager>().CreateAndPrepareNotificationAsync(
    "Greeting", "WelcomeTemplate", "Members", "Everyone", NotificationSeverity.Info, "en", "admin",
    new List<string> { "Logging" }, extraData: new Dictionary<string, object> { ["Title"] = "Welcome aboard" })).Id;
var sendRepository = services.GetRequiredService<INotificationSendRepository>();
var waited = Stopwatch.StartNew();
// Polls every 200 ms while the send is Pending or Processing, for about 30 seconds at most. On
// timeout the loop simply ends, and whatever status the send then has is printed.
while ((await sendRepository.GetAsync(sendId)).Status is NotificationSendStatus.Pending or NotificationSendStatus.Processing && waited.Elapsed < TimeSpan.FromSeconds(30))
{
    await Task.Delay(200);
}

var send = await sendRepository.GetAsync(sendId);
Console.WriteLine($"Notification send '{send.NotificationName}': {send.Status}, users {send.TotalUsers}, sent {send.SentCount}, succeeded {send.SuccessCount}, failed {send.FailedCount}");
// Loads every send user row and keeps only this send's rows, filtering in memory.
var sendUsers = (await services.GetRequiredService<INotificationSendUserRepository>().GetListAsync()).Where(u => u.NotificationSendId == sendId).ToList();
foreach (var user in sendUsers)
{
    Console.WriteLine($"  {user.UserName,-6} {user.Status,-7} notification {user.NotificationId}");
}

// Publish job: the first user's notification, through the logging provider.
var first = sendUsers.First();
// First throws if the send produced no user rows. NotificationId holds the stored notification id
// as text, since the batch writes notificationId.ToString(), so long.Parse recovers the number; a
// null or non-numeric id throws. The provider is passed by its assembly-qualified type name.
await jobs.EnqueueAsync(new NotificationPublishJobArgs(
    long.Parse(first.NotificationId),
    typeof(LoggingNotificationPublishProvider).AssemblyQualifiedName,
    new List<UserIdentifier> { new(first.UserId, first.UserName) }));
await jobs.WaitForIdleAsync();

// StopAsync stops the hosted services, and the using declaration then disposes the host when the
// program ends.
await host.StopAsync();
