/*
 * Records campaign changes as audit events. GetScope opens an Audit.NET scope around a campaign.
 * When that scope's event is inserted, Insert serializes the event target and publishes a
 * CreateAuditEvent through MediatR with the current user name.
 */
using Audit.Core;
using Audit.Core.Providers;
using Campaign.Contracts;
using Campaign.Management.UserIdentity;
using Campaign.Storage;
using Core.Serialization;
using MediatR;
using Platform.Audit.Contracts;

namespace Campaign.Management.Campaigns;

public class CampaignEntityAudit
{
    private readonly IMediator _mediator;
    private readonly IUserScope _userIdentity;
    private readonly IJsonObjectConverter<AuditTarget> _auditTargetJsonObjectConverter;
    /// <summary>
    /// One provider per instance, with its insert handler attached in the constructor, so every
    /// scope from GetScope publishes through Insert.
    /// </summary>
    private readonly DynamicAsyncDataProvider _dataProvider = new DynamicAsyncDataProvider();
    
    public CampaignEntityAudit(
        IMediator mediator,
        IUserScope userIdentity,
        IJsonObjectConverter<AuditTarget> auditTargetJsonObjectConverter)
    {
        _mediator = mediator;
        _userIdentity = userIdentity;
        _auditTargetJsonObjectConverter = auditTargetJsonObjectConverter;
        
        _dataProvider.AttachOnInsert(Insert);
    }

    /// <summary>
    /// With the Manual policy, the event is saved only when the caller saves the scope explicitly.
    /// </summary>
    public AuditScope GetScope(Storage.Campaign campaign)
        => AuditScope.Create(new AuditScopeOptions()
        {
            EventType = "Campaign:Update",
            TargetGetter = () => campaign,
            CreationPolicy = EventCreationPolicy.Manual,
            DataProvider = _dataProvider
        });
    
    private async Task Insert(AuditEvent auditEvent)
    {
        var auditTarget = _auditTargetJsonObjectConverter.Serialize(auditEvent.Target);
        var createAuditEvent = new CreateAuditEvent(
            Guid.NewGuid(), "campaigns", "campaignChanged", auditTarget, _userIdentity.UserName);
        
        await _mediator.Publish(createAuditEvent);
    }
}
