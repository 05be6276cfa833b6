using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
    /// <summary>
    /// Leave requests in the LeaveRequests table.
    /// </summary>
    public class LeaveService(Database database)
    {
        public Task DeleteAllLeaveRequestsForUserAsync(int userId, CancellationToken cancellationToken = default) =>
            database.ExecuteAsync("DELETE FROM LeaveRequests WHERE UserId = @userId", new { userId }, cancellationToken);

        /// <summary>
        /// Only leave requests are removed for the user.
        /// </summary>
        public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken = default) =>
            DeleteAllLeaveRequestsForUserAsync(userId, cancellationToken);
    }

    /// <summary>
    /// Leave types in the LeaveTypes table; a leave type with a UserId belongs to that user.
    /// </summary>
    public class LeaveTypeDatabase(Database database)
    {
        public Task DeleteByUserId(int userId, CancellationToken cancellationToken = default) =>
            database.ExecuteAsync("DELETE FROM LeaveTypes WHERE UserId = @userId", new { userId }, cancellationToken);

        public Task deleteLeaveTypesOfDeletedUsers(CancellationToken cancellationToken = default) =>
            database.ExecuteAsync("DELETE FROM LeaveTypes WHERE UserId NOT IN (SELECT UserId FROM Users)", cancellationToken: cancellationToken);

        public Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default) =>
            database.ExecuteAsync("DELETE FROM LeaveTypes", cancellationToken: cancellationToken);
    }
}

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves
{
    /// <summary>
    /// The annual leave a user receives.
    /// </summary>
    public record AnnualLeave
    {
        public int AnnualLeaveId { get; init; }
        /// <summary>
        /// Id is another name for AnnualLeaveId.
        /// </summary>
        public int Id => AnnualLeaveId;
        public int ReceivingUserId { get; init; }
    }

    /// <summary>
    /// Annual leaves in the AnnualLeaves table.
    /// </summary>
    public class AnnualLeaveDatabase(Database database)
    {
        public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken = default) =>
            database.QueryAsync<AnnualLeave>("SELECT * FROM AnnualLeaves ORDER BY AnnualLeaveId", cancellationToken: cancellationToken);

        public async Task<Result<AnnualLeave>> GetByUserIdAsync(int userId, CancellationToken cancellationToken = default) =>
            new((await database.QueryAsync<AnnualLeave>("SELECT * FROM AnnualLeaves WHERE ReceivingUserId = @userId ORDER BY AnnualLeaveId LIMIT 1",
                new { userId }, cancellationToken).ConfigureAwait(false)).SingleOrDefault());

        public Task DeleteAsync(int annualLeaveId, CancellationToken cancellationToken = default) =>
            database.ExecuteAsync("DELETE FROM AnnualLeaves WHERE AnnualLeaveId = @annualLeaveId", new { annualLeaveId }, cancellationToken);

        public Task DeleteOrUnsetDeletedUserAsync(int annualLeaveId, CancellationToken cancellationToken = default) =>
            DeleteAsync(annualLeaveId, cancellationToken);
    }
}
