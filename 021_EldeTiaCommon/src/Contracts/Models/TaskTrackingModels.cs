using System.Collections.Generic;
using System.Text.Json;

namespace EldeTia.Common.Contracts.Models
{
    /// <summary>
    /// Describes a single field discovered from a provider's live inventory.
    /// </summary>
    public record TaskFieldInfo
    {
        /// <summary>The display label of the field.</summary>
        public required string Name { get; init; }

        /// <summary>
        /// The provider's canonical createmeta field key (for example
        /// <c>assignee</c>, <c>parent</c>, <c>customfield_10042</c>) - or the
        /// TrackingPlus-native key when canonicalization is impractical. This
        /// is the exact string callers pass in
        /// <see cref="CreateTaskRequest.CustomFields"/>.
        /// </summary>
        public required string Id { get; init; }

        /// <summary>
        /// The provider-reported, provider-specific type label as the provider
        /// reported it (for example <c>"Select List (single choice)"</c>,
        /// <c>"Parent Link"</c>, <c>"Text Field (single line)"</c>) - verbatim,
        /// never normalized into a canonical category. Varies per provider, so
        /// callers that branch on it must accept a small set of equivalent
        /// strings; <see cref="AllowedValues"/> carries the structured
        /// allowed-value shape directly.
        /// </summary>
        public required string FieldType { get; init; }

        /// <summary>
        /// <see langword="true"/> only when the provider declares this field
        /// required and a server-supplied default is not available.
        /// </summary>
        public bool IsRequired { get; init; }

        /// <summary>
        /// Describes the kind of values the field accepts. <see langword="null"/>
        /// for free-form fields.
        /// </summary>
        public IReadOnlyList<string>? AllowedValues { get; init; }
    }

    /// <summary>
    /// Pairs a priority name with its position on the provider's priority axis.
    /// </summary>
    public record TaskPriorityInfo
    {
        /// <summary>The priority's human-facing display name.</summary>
        public required string Name { get; init; }

        /// <summary>
        /// The priority's position on the ordered priority axis: higher means
        /// more urgent. <see langword="null"/> when the provider does not
        /// expose an explicit ordering.
        /// </summary>
        public int? SortOrder { get; init; }
    }

    /// <summary>
    /// A task-tracking account identity that can be assigned, or named by a
    /// user-mention reference.
    /// </summary>
    public record TaskTrackingUser
    {
        /// <summary>
        /// The provider's primary identifier for this account. Stable within a
        /// provider; not a task unique identifier.
        /// </summary>
        public required string AccountId { get; init; }

        /// <summary>The account's human-facing display name.</summary>
        public required string DisplayName { get; init; }

        /// <summary>
        /// The account's email address as the provider reports it - may be
        /// absent for accounts whose email is withheld.
        /// </summary>
        public string? EmailAddress { get; init; }
    }

    /// <summary>
    /// A project inside the configured task-tracking account.
    /// </summary>
    public record ProjectInfo
    {
        /// <summary>The project's human-facing project key, for example <c>DS</c>.</summary>
        public required string Key { get; init; }

        /// <summary>The project's human-facing display name.</summary>
        public required string Name { get; init; }

        /// <summary>
        /// The provider's permanent numeric identifier for this project -
        /// stable across project renames.
        /// </summary>
        public required string Id { get; init; }
    }

    /// <summary>
    /// Describes one task-link-type: a named way a task relates to another
    /// task, always stated in both directions.
    /// </summary>
    public record TaskLinkTypeInfo
    {
        /// <summary>
        /// The link-type's human-facing name, for example <c>"Blocks"</c>.
        /// </summary>
        public required string Name { get; init; }

        /// <summary>
        /// How a task of the link's type-defining category reads from the task
        /// it is linked TO - <c>source</c> relative to
        /// <see langword="'outward'"/> would be <c>target</c>: read
        /// <c>target</c> as this phrase toward <c>source</c>. For Jira's
        /// <c>"Blocks"</c> link the outward phrase is <c>"blocks"</c> and the
        /// inward phrase is <c>"is blocked by"</c>: a link on <c>SRC-2</c>
        /// <c>blocks</c> <c>TGT-1</c> is "<c>TGT-1</c> is blocked by SRC-2".
        /// May be absent for link-types whose two directions read the same.
        /// </summary>
        public string? InwardDescription { get; init; }

        /// <summary>
        /// How a task of the link's type-defining category reads from the side
        /// the link was DECLARED on.
        /// </summary>
        public string? OutwardDescription { get; init; }
    }

    /// <summary>
    /// Provider-varying capability answers that the shared EldeTia boundary can
    /// bind. ProviderName remains deliberately included as declared so a bridge
    /// can translate without adding a tracking-specific RPC method.
    /// </summary>
    public record TaskTrackingCapabilities
    {
        /// <summary>Whether this provider supports creating tasks.</summary>
        public bool CanCreate { get; init; }

        /// <summary>Whether this provider supports updating tasks.</summary>
        public bool CanUpdate { get; init; }

        /// <summary>Whether this provider supports lifecycle transitions.</summary>
        public bool CanTransition { get; init; }

        /// <summary>Whether this provider supports comments.</summary>
        public bool CanComment { get; init; }

        /// <summary>Whether this provider supports query.</summary>
        public bool CanQuery { get; init; }

        /// <summary>Whether this provider supports metadata reads.</summary>
        public bool CanGetMetadata { get; init; }

        /// <summary>Whether this provider supports native typed links.</summary>
        public bool CanLink { get; init; }

        /// <summary>Human-visible provider name. Never a discriminator.</summary>
        public required string ProviderName { get; init; }
    }

    /// <summary>
    /// Reserves the few keys TrackingPlus interprets directly and will not
    /// forward as provider-native custom fields.
    /// </summary>
    public static class ReservedTaskFieldKeys
    {
        /// <summary>
        /// <see langword="true"/> when <paramref name="key"/> is the
        /// TrackingPlus-reserved <c>project</c> key on
        /// <see cref="CreateTaskRequest.CustomFields"/>.
        /// </summary>
        public static bool IsReserved(string key) => string.Equals(key, "project", System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Inputs for creating a task on the configured provider - the shared language
    /// term <see cref="TaskType"/> is the provider-specific type name a caller
    /// passes through verbatim; every other field has a consistently shared
    /// language term.
    /// </summary>
    public record CreateTaskRequest
    {
        /// <summary>
        /// The provider-specific name for the type of work item being created, for
        /// example <c>"Task"</c>, <c>"Bug"</c> or <c>"Story"</c> - the established
        /// single vocabulary term for this concept. TrackingPlus passes it through
        /// <strong>verbatim</strong>: it is provider domain vocabulary, not an
        /// entry in TrackingPlus's own closed type vocabulary - "Task" means
        /// nothing special to TrackingPlus, which is how provider-specific
        /// categories such as Jira-only types can appear without widening a
        /// shared enum. Valid names depend on the configured provider's actual
        /// configuration.
        /// </summary>
        public required string TaskType { get; init; }

        /// <summary>The new task's required title.</summary>
        public required string Title { get; init; }

        /// <summary>
        /// Optional description - a Markdown string, the very format this provider's REST
        /// API consumes natively, so a Markdown body is handed over as-is.
        /// </summary>
        public string? Description { get; init; }

        /// <summary>
        /// Optional named assignee - new tasks are unassigned by default.
        /// </summary>
        public string? Assignee { get; init; }

        /// <summary>
        /// Optional priority, named verbatim in the provider's own vocabulary; omitting it
        /// defers to the provider's own default.
        /// </summary>
        public string? Priority { get; init; }

        /// <summary>
        /// Optional labels to set on the new task.
        /// </summary>
        public IReadOnlyList<string> Labels { get; init; } = System.Array.Empty<string>();

        /// <summary>
        /// Optional parent task to make the new task a child of. REQUIRED (and the key of the
        /// sub-task type) when <see cref="TaskType"/> is a sub-task-class type.
        /// </summary>
        public string? ParentId { get; init; }

        /// <summary>
        /// Optional target project key; omitting it defers to the provider's own
        /// configured default-project fallback.
        /// </summary>
        public string? ProjectKey { get; init; }

        /// <summary>
        /// Optional provider-specific fields forwarded VERBATIM - TrackingPlus
        /// interprets no key directly except the reserved <c>project</c> key.
        /// </summary>
        public IReadOnlyDictionary<string, JsonElement> CustomFields { get; init; } = new Dictionary<string, JsonElement>();
    }
}
