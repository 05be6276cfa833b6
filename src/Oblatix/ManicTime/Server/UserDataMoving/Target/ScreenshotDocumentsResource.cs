/*
 * Holds the fields that identify a screenshot document: user, environment, capture time and
 * sequence number. Create builds one from those four values as given.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource {
  public string OpenIdConnectUserId { get; set; }
  public string EnvironmentId { get; set; }
  public DateTimeOffset ScreenshotTime { get; set; }
  public long Sequence { get; set; }

  public static ScreenshotDocumentsResource Create(string OpenIdConnectUserId, string environmentId, DateTimeOffset screenshotTime, long sequence)
    => new() {OpenIdConnectUserId = OpenIdConnectUserId, EnvironmentId = environmentId, ScreenshotTime = screenshotTime, Sequence = sequence};
}
