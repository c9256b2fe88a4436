/*
 * Converts tracker objects between the domain model and flat transfer models, and reads and writes
 * the raw dictionaries used for workspaces, users, groups, roles, customization, global settings
 * and export templates. On the outbound side, each QName becomes a TransferInstance built by
 * GetTransferId, which carries a relative id, the persistent uid and a display name. On the
 * inbound side, GetDatabaseId turns such an instance back into a QName: it tries the uid first and
 * falls back to the relative id. Activities of event triggers go through two type-keyed dispatch
 * tables that are filled in the static constructor, and nested activities recurse through the same
 * tables. Inbound workflow conversions read the id maps in context.TransferContext (transitions,
 * events, export templates, users), so those maps need to be filled before these methods run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Calbetro.Common;
using Calbetro.Logics;
using Calbetro.Platform.Core;
using Calbetro.Platform.DomainModel;
using Calbetro.Platform.Infrastructure;
using Calbetro.Tracker.DomainModel;
using Names = Calbetro.Platform.Core.Names;

namespace Calbetro.Tracker.Transfer
{
    /// <summary>
    /// Holds only static state: the enum converter instance and the two activity dispatch tables.
    /// These are created once, in the static constructor, and are only read afterwards.
    /// </summary>
    public static class TransferExtensions
    {
        /// <summary>
        /// One shared set of enum maps for both directions. The same map, such as
        /// AuthenticationModeMap, is called with a domain value on export and with a transfer value
        /// on import, so a new enum member needs an entry for both directions.
        /// </summary>
        private static readonly TransferEnumConverters _converters = new TransferEnumConverters();

        /// <summary>
        /// Maps the exact runtime type of a domain activity to its outbound converter. The lookup
        /// uses GetType(), so a subclass of a registered type finds no entry and is converted to
        /// null.
        /// </summary>
        private static readonly Dictionary<Type, Func<RequestContext, BaseActivity, BaseTransferActivity>>
            toTransferActivityMapper =
                new Dictionary<Type, Func<RequestContext, BaseActivity, BaseTransferActivity>>();

        /// <summary>
        /// Maps the exact runtime type of a transfer activity to its inbound converter. The extra
        /// QName argument is the prototype that the rebuilt activity is attached to, and
        /// CreateBaseActivity rejects it when it is null.
        /// </summary>
        private static readonly Dictionary<Type, Func<RequestContext, BaseTransferActivity, QName, BaseActivity>>
            toActivityMapper =
                new Dictionary<Type, Func<RequestContext, BaseTransferActivity, QName, BaseActivity>>();

        /// <summary>
        /// Registers nine activity kinds in each direction. Dictionary.Add throws on a duplicate
        /// key, so registering a type twice makes type initialization fail and leaves the whole
        /// class unusable. A kind that is missing from one table is silently dropped in that
        /// direction.
        /// </summary>
        static TransferExtensions()
        {
            // Converters that return a concrete type, such as TransferReferenceObjectActivity, fit
            // the Func signature because C# method group conversion allows a reference return type
            // that derives from the declared one.
            toTransferActivityMapper.Add(typeof (ReferenceObjectActivity), ToTransferReferenceObjectActivity);
            toTransferActivityMapper.Add(typeof (ObjectPropertyActivity), ToTransferObjectPropertyActivity);
            toTransferActivityMapper.Add(typeof (RestrictionActivity), ToTransferRestrictionActivity);
            toTransferActivityMapper.Add(typeof (ServiceCallActivity), ToTransferCallActivity);
            toTransferActivityMapper.Add(typeof (CommentActivity), ToTransferCommentActivity);
            toTransferActivityMapper.Add(typeof (UploadAttachmentActivity), ToTransferUploadAttachmentActivity);
            toTransferActivityMapper.Add(typeof (SourceAttachmentActivity), ToTransferSourceAttachmentActivity);
            toTransferActivityMapper.Add(typeof (EmailActivity), ToTransferEmailActivity);
            toTransferActivityMapper.Add(typeof (TransitionActivity), ToTransferTransitionActivity);

            // The inbound registrations work the same way: each converter returns its own activity
            // type, which is accepted where BaseActivity is expected.
            toActivityMapper.Add(typeof (TransferReferenceObjectActivity), ToReferenceObjectActivity);
            toActivityMapper.Add(typeof (TransferObjectPropertyActivity), ToObjectPropertyActivity);
            toActivityMapper.Add(typeof (TransferRestrictionActivity), ToRestrictionActivity);
            toActivityMapper.Add(typeof (TransferServiceCallActivity), ToServiceCallActivity);
            toActivityMapper.Add(typeof (TransferCommentActivity), ToCommentActivity);
            toActivityMapper.Add(typeof (TransferUploadAttachmentActivity), ToUploadAttachmentActivity);
            toActivityMapper.Add(typeof (TransferSourceAttachmentActivity), ToSourceAttachmentActivity);
            toActivityMapper.Add(typeof (TransferEmailActivity), ToEmailActivity);
            toActivityMapper.Add(typeof (TransferTransitionActivity), ToTransitionActivity);
        }

        /// <summary>
        ///     Конвертация в модель конфигурации рабочего пространства.
        /// </summary>
        public static WorkspaceConfigModel ToWorkspaceConfigModel(this IDictionary<string, object> workspaceRaw,
            RequestContext context)
        {
            // Each element of the "item" list is expected to be a dictionary that carries at least
            // an "id" key. The list is materialized once, so later steps enumerate a fixed
            // snapshot.
            var items = workspaceRaw.GetAsEnumerable<Dictionary<string, object>>("item").ToList();
            var uids = new List<string>();
            // This is a lazy sequence of the raw item ids, one per item and in item order. Nothing
            // is removed, so repeated ids stay repeated.
            var unique = items.Select(x => x.GetValueOrDefault<string>("id"));
            // Each item id is turned into a QName, and its Uid fact is read from context.Model and
            // formatted as a client string. Applications therefore holds uids, not the ids found
            // in the raw items: three items give three uid strings in the same order.
            uids.AddRange(unique.Select(x => context.Model.GetFact(x.ToQName(), Names.Common.Uid)).Select(x => x.ToClientString()));
            // The scalar fields are read directly from keys at the top level of the raw workspace
            // dictionary. Only Applications needs the context lookup above.
            return new WorkspaceConfigModel
            {
                Id = workspaceRaw.GetValueOrDefault<string>("id"),
                Name = workspaceRaw.GetValueOrDefault<string>("name"),
                CreatorId = workspaceRaw.GetValueOrDefault<string>("creator"),
                CreatorName = workspaceRaw.GetValueOrDefault<string>("creatorName"),
                Description = workspaceRaw.GetValueOrDefault<string>("description"),
                UId = workspaceRaw.GetValueOrDefault<string>("uid"),
                Applications = uids
            };
        }

        /// <summary>
        ///     Конвертация в модель пользователя для трансфера.
        /// </summary>
        /// <param name="model">Объект-модель пользователя.</param>
        public static List<TransferUserModel> DictionaryToTransferUserModel(
            this IEnumerable<IDictionary<string, object>> model)
        {
            // Produces one TransferUserModel per input dictionary, keeping the input order. The
            // email address is read from the "mbox" key rather than from a key named after the
            // property.
            return model.Select(item => new TransferUserModel
            {
                Id = item.GetValueOrDefault<string>("id"),
                Email = item.GetValueOrDefault<string>("mbox"),
                FullName = item.GetValueOrDefault<string>("fullName")
            }).ToList();
        }

        /// <summary>
        ///     Конвертация в модель группы для трансфера.
        /// </summary>
        /// <param name="model">Объект-модель группы.</param>
        public static GroupTransferModel DictionaryToGroupTransferModel(this IDictionary<string, object> model)
        {
            // The group name is read from the "groupName" key, not from "name".
            return new GroupTransferModel { Id = model.GetValueOrDefault<string>("id"), Name = model.GetValueOrDefault<string>("groupName") };
        }

        /// <summary>
        ///     Конвертация в модель глобальной конфигурации.
        /// </summary>
        public static GlobalConfigurationTransferModel DictionaryToGlobalConfiguration(
            this IDictionary<string, object> model)
        {
            // These four keys match the ones written by
            // GlobalConfigurationTransferModelToDictionary, so converting a model to a dictionary
            // and back keeps every flag.
            return new GlobalConfigurationTransferModel
            {
                EnableHistoryMerge = model.GetValueOrDefault<bool>("historyMergeEnabled"),
                EnableNotificationMerge = model.GetValueOrDefault<bool>("notificationMergeEnabled"),
                EnableSyncInvokeWebServiceCall = model.GetValueOrDefault<bool>("syncInvokeWebServiceCallsEnabled"),
                EnableTracing = model.GetValueOrDefault<bool>("tracingEnabled")
            };
        }

        /// <summary>
        ///     Конвертация в модель кастомизации для трансфера.
        /// </summary>
        /// <param name="model">Объект-модель кастомизации.</param>
        public static CustomizationTransferModel DictionaryToCustomizationTransferModel(
            this IDictionary<string, object> model)
        {
            // CompanyTitle comes from "companyUrlTitle". These keys match
            // CustomizationTransferModelToDictionary, so the two methods round-trip.
            return new CustomizationTransferModel
            {
                CompanyName = model.GetValueOrDefault<string>("companyName"),
                CompanyUrl = model.GetValueOrDefault<string>("companyUrl"),
                CompanyTitle = model.GetValueOrDefault<string>("companyUrlTitle"),
                IsEnabled = model.GetValueOrDefault<bool>("isEnabled")
            };
        }

        /// <summary>
        ///     Конвертация в объект для создания кастомизации.
        /// </summary>
        /// <param name="model">Объект-модель кастомизации.</param>
        public static Dictionary<string, object> CustomizationTransferModelToDictionary(this CustomizationTransferModel model)
        {
            // This is the inverse of DictionaryToCustomizationTransferModel. Renaming a key on one
            // side without changing the other loses that field on the round trip.
            return new Dictionary<string, object>
            {
                {"companyName", model.CompanyName},
                {"companyUrl", model.CompanyUrl},
                {"companyUrlTitle", model.CompanyTitle},
                {"isEnabled", model.IsEnabled}
            };
        }

        /// <summary>
        ///     Конвертация в модель рабочего пространства для трансфера.
        /// </summary>
        /// <param name="model">Объект-модель рабочего пространства.</param>
        public static RequestorTransferModel ToTransferRequestorModel(this RequestorWorkspace model,
            RequestContext context)
        {
            // Each application keeps its own Id as the relative id, but its persistent id is the
            // uid of its Container, not of the application itself. A null Applications list stays
            // null instead of becoming an empty list.
            return new RequestorTransferModel
            {
                Id = model.Id,
                UId = model.Uid,
                Description = model.Description,
                Title = model.Title,
                Applications = model.Applications != null
                    ? model.Applications.Select(x => new TransferInstance
                    {
                        RelativeId = x.Id.ToClientString(),
                        PersistentId = context.GetUId(x.Container)
                    }).ToList()
                    : null
            };
        }

        /// <summary>
        ///     Конвертация в модель конфигурации конечной точки.
        /// </summary>
        public static WebServiceEndpointTransferConfiguration ToTransferEndpointConfigurationModel(
            this WebServiceEndpointConfiguration model)
        {
            // The id is flattened to its client string form and the authentication mode goes
            // through the shared enum map. All other fields are copied one to one.
            return new WebServiceEndpointTransferConfiguration
            {
                Id = model.Id.ToClientString(),
                Name = model.Name,
                Address = model.Address,
                RepeatCount = model.RepeatCount,
                RepeatTimeout = model.RepeatTimeout,
                RequestTimeout = model.RequestTimeout,
                Uid = model.Uid,
                AuthenticationHeaderName = model.AuthenticationHeaderName,
                AuthenticationMode = _converters.AuthenticationModeMap.Resolve(model.AuthenticationMode),
                HMacAuthorizationScheme = model.HMacAuthorizationScheme,
                Headers = model.Headers,
                HeadersInvolvedInHashComputing = model.HeadersInvolvedInHashComputing
            };
        }

        /// <summary>
        /// Конвертация из модели конфигурации конечной точки в DomainModel.
        /// </summary>
        public static WebServiceEndpointConfiguration ToTransferEndpointConfigurationDomainModel(this WebServiceEndpointTransferConfiguration model)
        {
            // This is the reverse of ToTransferEndpointConfigurationModel. A null transfer Id
            // stays null instead of being passed to ToQName, and the mode is resolved back through
            // the same AuthenticationModeMap.
            return new WebServiceEndpointConfiguration
            {
                Id = model.Id != null ? model.Id.ToQName() : null,
                Name = model.Name,
                Address = model.Address,
                RepeatCount = model.RepeatCount,
                RepeatTimeout = model.RepeatTimeout,
                RequestTimeout = model.RequestTimeout,
                Uid = model.Uid,
                AuthenticationHeaderName = model.AuthenticationHeaderName,
                AuthenticationMode = _converters.AuthenticationModeMap.Resolve(model.AuthenticationMode),
                HMacAuthorizationScheme = model.HMacAuthorizationScheme,
                Headers = model.Headers,
                HeadersInvolvedInHashComputing = model.HeadersInvolvedInHashComputing
            };
        }

        /// <summary>
        /// Конвертация в объект для создания глобального конфига.
        /// </summary>
        public static Dictionary<string, object> GlobalConfigurationTransferModelToDictionary(
            this GlobalConfigurationTransferModel model)
        {
            // These keys mirror those read by DictionaryToGlobalConfiguration; the two methods
            // must use the same four names.
            return new Dictionary<string, object>
            {
                {"historyMergeEnabled", model.EnableHistoryMerge},
                {"notificationMergeEnabled", model.EnableNotificationMerge},
                {"syncInvokeWebServiceCallsEnabled", model.EnableSyncInvokeWebServiceCall},
                {"tracingEnabled", model.EnableTracing}
            };
        }

        /// <summary>
        /// Конвертация в объект роли.
        /// </summary>
        public static RoleTransferModel ToRoleTransferModel(this IDictionary<string, object> role)
        {
            // Members are read as a sequence of strings from "roleMember". This is the same key
            // that RoleTransferModelToDictionary writes.
            return new RoleTransferModel
            {
                Id = role.GetValueOrDefault<string>("id"),
                Name = role.GetValueOrDefault<string>("name"),
                RoleMembers = role.GetAsEnumerable<string>("roleMember")
            };
        }

        /// <summary>
        /// Конвертация объекта роли в словарь для создания роли.
        /// </summary>
        public static Dictionary<string, object> RoleTransferModelToDictionary(this RoleTransferModel role)
        {
            // This is the inverse of ToRoleTransferModel. The member sequence is stored under
            // "roleMember" as it is.
            return new Dictionary<string, object>
            {
                {"id", role.Id},
                {"name", role.Name},
                {"roleMember", role.RoleMembers}
            };
        }


        /// <summary>
        /// Looks up a subject by persistent id and turns only ObjectNotFoundException into a null
        /// result, so callers test for null instead of catching. Any other exception from
        /// GetSubjectByUid still propagates.
        /// </summary>
        public static QName GetSubjectByPesistentId(this RequestContext context, QName type, string uid)
        {
            try
            {
                // A type and a uid together select the subject; the type argument is passed
                // straight through.
                return context.GetSubjectByUid(type, uid);
            }
            catch (ObjectNotFoundException)
            {
                // The not-found case becomes null. Callers must check the result before they use
                // it.
                return null;
            }
        }

        /// <summary>
        /// Exports one event trigger together with its activity tree, email settings and origin.
        /// Every activity is converted through the outbound dispatch table.
        /// </summary>
        public static EventTriggerTransferModel ToEventTriggerTransferModel(this EventTrigger trigger,
            RequestContext context)
        {
            var sourcePrototypeId = trigger.SourcePrototype;
            var triggerOrigin = trigger.Origin;

            // The source prototype instance is built here by hand, without a Name, while the other
            // ids in this method go through GetTransferId, which also fills Name. Activities of
            // unregistered types, and converters that return null, are removed by the Where
            // filter, so the exported list has no null entries.
            var eventTriggerModel = new EventTriggerTransferModel
            {
                Id = trigger.Id.ToClientString(),
                Uid = trigger.Uid,
                Name = trigger.Name,
                Order = trigger.Order,
                EventTriggerType = _converters.EventTriggerTypeMap.Resolve(trigger.EventTriggerType),
                SourcePrototype =
                    new TransferInstance
                    {
                        RelativeId = sourcePrototypeId.ToClientString(),
                        PersistentId = context.GetUId(sourcePrototypeId)
                    },
                Activities = trigger.Activities
                    .Select(x => ToTransferActivity(x, context))
                    .Where(x => x != null).ToList()
            };

            // Email settings are exported only when the trigger has them. ImpersonateAs is
            // optional and becomes null when unset. ServerEndpoint goes through GetTransferId,
            // which already returns null for a null id.
            if (trigger.EmailSettings != null)
            {
                eventTriggerModel.EmailSettings = new TransferTriggerEmailSettings
                {
                    ServerEndpoint = GetTransferId(context, trigger.EmailSettings.ServerEndpoint),
                    ImpersonateAs = trigger.EmailSettings.ImpersonateAs != null
                        ? trigger.EmailSettings.ImpersonateAs.ToClientString()
                        : null
                };
            }

            // The origin is exported only when set; otherwise the model's Origin keeps its initial
            // value. ToEventTrigger later reads Origin differently depending on the trigger type.
            if (triggerOrigin != null)
            {
                eventTriggerModel.Origin = GetTransferId(context, trigger.Origin);
            }

            return eventTriggerModel;
        }

        /// <summary>
        /// Fills the fields that every activity kind shares. All nine outbound converters call this
        /// method before they add their own fields. Every QName field goes through GetTransferId,
        /// so a null prototype or id becomes null rather than failing.
        /// </summary>
        private static T CreateBaseTransferActivity<T>(RequestContext context, BaseActivity activity)
            where T : BaseTransferActivity, new()
        {
            var sourcePrototype = activity.SourcePrototype;
            var targetPrototype = activity.TargetPrototype;
            var activityModel = new T
            {
                Id = GetTransferId(context, activity.Id),
                Name = activity.Name,
                ActivityType = _converters.ActivityTypeMap.Resolve(activity.ActivityType),
                IsAsync = activity.IsAsync,
                IsSafe = activity.IsSafe,
                SourcePrototype = GetTransferId(
                    context, sourcePrototype),
                TargetPrototype = GetTransferId(context, targetPrototype),
                Order = activity.Order,
                ConditionExpression = activity.ConditionExpression
            };
            return activityModel;
        }

        /// <summary>
        /// Dispatches on the exact runtime type. An unregistered type returns null; the
        /// trigger-level caller filters that null out, and the upload caller drops it through
        /// OfType.
        /// </summary>
        private static BaseTransferActivity ToTransferActivity(BaseActivity activity, RequestContext context)
        {
            Func<RequestContext, BaseActivity, BaseTransferActivity> mapper;
            if (toTransferActivityMapper.TryGetValue(activity.GetType(), out mapper))
            {
                return mapper(context, activity);
            }
            return null;
        }

        /// <summary>
        /// Through the dispatch table the cast never fails, because the table key is the exact
        /// RestrictionActivity type. The null branch only matters for a direct call with some other
        /// type.
        /// </summary>
        private static TransferRestrictionActivity ToTransferRestrictionActivity(RequestContext context,
            BaseActivity activity)
        {
            var ra = activity as RestrictionActivity;
            // The base is built before the type check, so the common fields are computed even on
            // the path that returns null.
            var baseActivity = CreateBaseTransferActivity<TransferRestrictionActivity>(context, activity);

            if (ra == null)
            {
                return null;
            }

            baseActivity.RestrictionDescription = ra.RestrictionDescription;
            baseActivity.RestrictionExpression = ra.RestrictionExpression;
            baseActivity.RestrictionFailText = ra.RestrictionFailText;
            // The restriction rule is exported as a full TransferInstance, so the import can find
            // it by uid through GetDatabaseId.
            baseActivity.RestrictionRule = GetTransferId(context, ra.RestrictionRule);
            return baseActivity;
        }

        /// <summary>
        /// Exports a service call activity. Its attachment activities are converted directly rather
        /// than through the dispatch table, so an element that is not a SourceAttachmentActivity
        /// becomes a null entry in the list.
        /// </summary>
        private static TransferServiceCallActivity ToTransferCallActivity(RequestContext context, BaseActivity activityRaw)
        {
            var baseActivity = CreateBaseTransferActivity<TransferServiceCallActivity>(context, activityRaw);
            var sca = activityRaw as ServiceCallActivity;
            if (sca == null)
            {
                return null;
            }

            // AttachmentActivities must not be null here, because it is enumerated without a
            // guard.
            baseActivity.AttachmentActivities =
                sca.AttachmentActivities
                    .Select(a => ToTransferSourceAttachmentActivity(context, a))
                    .ToList();
            baseActivity.EndpointId = GetTransferId(context, sca.Endpoint);
            // Request and Response must be non-null: both converters read members of their
            // argument directly.
            baseActivity.Request = ToTransferWebServiceCallRequest(sca.Request);
            // The response needs the context because its TransitionOnFail and the fields of its
            // parse rules are exported through GetTransferId.
            baseActivity.Response = ToTransferWebServiceCallResponse(sca.Response, context);

            return baseActivity;
        }

        /// <summary>
        /// Exports an email activity. AttachmentActivities, Receivers and ReceiversEmails are all
        /// enumerated without a guard, so each of them must be non-null.
        /// </summary>
        private static TransferEmailActivity ToTransferEmailActivity(RequestContext context, BaseActivity activityRaw)
        {
            var baseActivity = CreateBaseTransferActivity<TransferEmailActivity>(context, activityRaw);
            var ea = activityRaw as EmailActivity;
            if (ea == null)
            {
                return null;
            }

            baseActivity.AttachmentActivities =
                ea.AttachmentActivities
                    .Select(a => ToTransferSourceAttachmentActivity(context, a))
                    .ToList();
            baseActivity.Body = ea.Body;

            // Each receiver becomes a TransferInstance with its uid. The import resolves it
            // through GetDatabaseId, so a receiver found under another QName in the target is
            // still matched by uid.
            baseActivity.Receivers = ea.Receivers.Select(r => GetTransferId(context, r)).ToList();
            // The email addresses are copied into a new list. Changing the exported list later
            // does not touch the domain activity.
            baseActivity.ReceiversEmails = ea.ReceiversEmails.ToList();
            baseActivity.SenderName = ea.SenderName;
            baseActivity.Subject = ea.Subject;
            baseActivity.ConfirmBeforeSend = ea.ConfirmBeforeSend;

            return baseActivity;
        }

        /// <summary>
        /// A comment activity adds only its value expression to the common fields.
        /// </summary>
        private static TransferCommentActivity ToTransferCommentActivity(RequestContext context, BaseActivity activityRaw)
        {
            var baseActivity = CreateBaseTransferActivity<TransferCommentActivity>(context, activityRaw);
            var ta = activityRaw as CommentActivity;
            if (ta == null)
            {
                return null;
            }
            baseActivity.ValueExpression = ta.ValueExpression;
            return baseActivity;
        }

        /// <summary>
        /// Exports a reference object activity, including its nested activities.
        /// </summary>
        private static TransferReferenceObjectActivity ToTransferReferenceObjectActivity(RequestContext context,
            BaseActivity activityRaw)
        {
            var activity = activityRaw as ReferenceObjectActivity;
            // The base is built from the raw activity; the typed cast above supplies the
            // type-specific fields below.
            var baseActivity = CreateBaseTransferActivity<TransferReferenceObjectActivity>(context, activityRaw);
            if (baseActivity == null)
            {
                return null;
            }

            baseActivity.ReferenceExpression = activity.ReferenceExpression;
            // The target property is exported with its uid and name. On import,
            // ToReferenceObjectActivity uses only its relative id.
            baseActivity.TargetProperty = GetTransferId(context, activity.TargetProperty);
            baseActivity.ActionType = _converters.ActionTypeMap.Resolve(activity.ActionType);
            // Nested activities recurse through the dispatch table, so the nesting depth of the
            // output matches the input. Unlike the trigger-level list, this list is not filtered,
            // so an unregistered nested type leaves a null entry.
            baseActivity.Activities = activity.Activities.Select(x => ToTransferActivity(x, context)).ToList();
            return baseActivity;
        }

        /// <summary>
        /// Exports an object property activity: an action on a target property, driven by a value
        /// expression.
        /// </summary>
        private static TransferObjectPropertyActivity ToTransferObjectPropertyActivity(RequestContext context,
            BaseActivity activityRaw)
        {
            var baseActivity = CreateBaseTransferActivity<TransferObjectPropertyActivity>(context, activityRaw);
            var op = activityRaw as ObjectPropertyActivity;
            if (op == null)
            {
                return null;
            }

            baseActivity.TargetProperty = GetTransferId(context, op.TargetProperty);
            // The action type goes through the shared ActionTypeMap, which is the same map the
            // reference activity uses.
            baseActivity.ActionType = _converters.ActionTypeMap.Resolve(op.ActionType);
            baseActivity.ValueExpression = op.ValueExpression;

            return baseActivity;
        }

        /// <summary>
        /// Exports a source attachment activity. It is reached through the dispatch table and also
        /// directly from the service call and email converters.
        /// </summary>
        private static TransferSourceAttachmentActivity ToTransferSourceAttachmentActivity(RequestContext context,
            BaseActivity activityRaw)
        {
            var baseActivity = CreateBaseTransferActivity<TransferSourceAttachmentActivity>(context, activityRaw);
            var sa = activityRaw as SourceAttachmentActivity;
            if (sa == null)
            {
                return null;
            }

            baseActivity.AttachType = _converters.SourceAttachTypeMap.Resolve(sa.AttachType);
            baseActivity.ReferenceExpression = sa.ReferenceExpression;
            // A null ExportTemplates list becomes an empty list, so the exported list is never
            // null. This matters because ToSourceAttachmentActivity enumerates it without a null
            // check.
            baseActivity.ExportTemplates = (sa.ExportTemplates ?? Enumerable.Empty<QName>()).Select(x => x.ToClientString()).ToList();
            // Attachments get the same treatment: null becomes an empty list, and each attachment
            // is flattened by ToTransferAttachment.
            baseActivity.Attachments = (sa.Attachments ?? Enumerable.Empty<Attachment>()).Select(ToTransferAttachment).ToList();
            baseActivity.TargetProperty = GetTransferId(context, sa.TargetProperty);
            // The target container is exported by uid. On import it is resolved back through
            // GetDatabaseId.
            baseActivity.TargetContainer = GetTransferId(context, sa.TargetContainer);
            baseActivity.FilterExpression = sa.FilterExpression;

            return baseActivity;
        }

        /// <summary>
        /// Exports a transition activity: the common fields plus the transition to fire.
        /// </summary>
        private static TransferTransitionActivity ToTransferTransitionActivity(RequestContext context,
            BaseActivity activityRaw)
        {
            var baseActivity = CreateBaseTransferActivity<TransferTransitionActivity>(context, activityRaw);
            var sa = activityRaw as TransitionActivity;
            if (sa == null)
            {
                return null;
            }

            var transitionId = sa.Transition;

            // The transition id is exported with its uid. On import, ToTransitionActivity remaps
            // its relative id through WorkflowTransitionsIdsMap instead of resolving the uid.
            baseActivity.Transition = GetTransferId(context, transitionId);

            return baseActivity;
        }

        /// <summary>
        /// Exports an upload activity together with its source activities.
        /// </summary>
        private static TransferUploadAttachmentActivity ToTransferUploadAttachmentActivity(RequestContext context,
            BaseActivity activityRaw)
        {
            var baseActivity = CreateBaseTransferActivity<TransferUploadAttachmentActivity>(context, activityRaw);
            var ra = activityRaw as UploadAttachmentActivity;
            if (ra == null)
            {
                return null;
            }
            // Sources go through the dispatch table. OfType keeps only
            // TransferSourceAttachmentActivity results, so a source of another registered kind is
            // converted and then dropped, and nulls from unregistered kinds vanish too.
            baseActivity.Sources = ra.Sources.Select(x => ToTransferActivity(x, context)).OfType<TransferSourceAttachmentActivity>().ToList();
            return baseActivity;
        }

        /// <summary>
        /// Flattens an attachment for transfer. Id must be set, because it is converted to a client
        /// string without a null check.
        /// </summary>
        private static TransferAttachment ToTransferAttachment(Attachment attachment)
        {
            return new TransferAttachment
            {
                FileName =  attachment.FileName,
                FileUid = attachment.FileUid,
                HttpUri = attachment.HttpUri,
                Id = attachment.Id.ToClientString(),
                StreamId = attachment.StreamId
            };
        }

        /// <summary>
        /// Rebuilds a domain event trigger. The exported SourcePrototype is ignored and replaced by
        /// qPrototype, which is also passed to every top-level activity. A null qPrototype
        /// therefore makes CreateBaseActivity throw as soon as the first activity is converted.
        /// </summary>
        public static EventTrigger ToEventTrigger(this EventTriggerTransferModel trigger, RequestContext context,
            QName qPrototype)
        {
            var eventOrigin = trigger.Origin;

            // Activities that the dispatch table cannot map come back null and are removed here.
            var model = new EventTrigger
            {
                Id = trigger.Id.ToQName(),
                Uid = trigger.Uid,
                Name = trigger.Name,
                Order = trigger.Order,
                EventTriggerType = _converters.EventTriggerTypeMap.Resolve(trigger.EventTriggerType),
                SourcePrototype = qPrototype,
                Activities = trigger.Activities.Select(x => ToActivity(x, context, qPrototype))
                    .Where(x => x != null).ToList()
            };

            // The origin is resolved according to the trigger type. Only the three types handled
            // below set it; for any other type, Origin stays unset even when the transfer model
            // carries one.
            if (eventOrigin == null)
            {
                model.Origin = null;
            }
            else if (trigger.EventTriggerType == TransferEventTriggerType.OnPropertyChange)
            {
                // A property-change origin keeps its relative id as it is, with no uid lookup and
                // no remapping.
                model.Origin = eventOrigin.RelativeId.ToQName();
            }
            else if (trigger.EventTriggerType == TransferEventTriggerType.OnStepEnter)
            {
                // A step-enter origin is remapped through WorkflowEventsIdsMap. For example, an
                // exported origin X with a map entry from X to Y gives Y. Without an entry, Origin
                // stays unset. This branch reads TransferContext without a null guard.
                var eventQName = eventOrigin.RelativeId.ToQName();
                if (context.TransferContext.WorkflowEventsIdsMap.ContainsKey(eventQName))
                {
                    model.Origin = context.TransferContext.WorkflowEventsIdsMap[eventQName];
                }
            }
            else if (trigger.EventTriggerType == TransferEventTriggerType.OnTransition)
            {
                // A transition origin is remapped through WorkflowTransitionsIdsMap in the same
                // way. Here a missing TransferContext is tolerated and simply leaves Origin unset.
                var transitionQName = eventOrigin.RelativeId.ToQName();
                if (context.TransferContext != null &&
                    context.TransferContext.WorkflowTransitionsIdsMap.ContainsKey(transitionQName))
                {
                    model.Origin = context.TransferContext.WorkflowTransitionsIdsMap[transitionQName];
                }
            }

            // Email settings are rebuilt only for email-message triggers, and for those
            // EmailSettings must be present. Triggers of other types get no email settings, even
            // if the transfer model has them.
            if (trigger.EventTriggerType == TransferEventTriggerType.OnEmailMessage)
            {
                model.EmailSettings = new EventTriggerEmailSettings
                {
                    ServerEndpoint = GetDatabaseId(context, trigger.EmailSettings.ServerEndpoint),
                    ImpersonateAs = trigger.EmailSettings.ImpersonateAs.ToQName()
                };
            }
            return model;
        }

        /// <summary>
        /// This is the inbound counterpart of ToTransferActivity. It dispatches on the exact
        /// runtime type, returns null for unknown types, and passes prototypeToApplyTo on to the
        /// converter.
        /// </summary>
        private static BaseActivity ToActivity(BaseTransferActivity rawActivity, RequestContext context,
            QName prototypeToApplyTo)
        {
            Func<RequestContext, BaseTransferActivity, QName, BaseActivity> mapper;
            if (toActivityMapper.TryGetValue(rawActivity.GetType(), out mapper))
            {
                return mapper(context, rawActivity, prototypeToApplyTo);
            }
            return null;
        }

        /// <summary>
        /// Imports a service call activity. It is reached only through the dispatch table, so the
        /// cast to TransferServiceCallActivity succeeds on that path.
        /// </summary>
        private static BaseActivity ToServiceCallActivity(RequestContext context, BaseTransferActivity rawActivity,
            QName qPrototype)
        {
            var baseActivity = CreateBaseActivity<ServiceCallActivity>(context, rawActivity, qPrototype);
            var sca = rawActivity as TransferServiceCallActivity;

            // The endpoint is found by uid when the target has one with that uid; otherwise the
            // exported relative id is used.
            baseActivity.Endpoint = GetDatabaseId(context, sca.EndpointId);
            // Attachment activities are attached to the same prototype as their parent.
            baseActivity.AttachmentActivities =
                sca.AttachmentActivities
                    .Select(a => ToSourceAttachmentActivity(context, a, qPrototype))
                    .ToList();
            baseActivity.Request = ToWebServiceCallRequest(sca.Request);
            // The response needs the context so that TransitionOnFail and the parse rule fields
            // resolve through GetDatabaseId.
            baseActivity.Response = ToWebServiceCallResponse(sca.Response, context);

            return baseActivity;
        }

        /// <summary>
        /// Imports a restriction activity. The restriction rule is resolved by uid and then by
        /// relative id.
        /// </summary>
        private static BaseActivity ToRestrictionActivity(RequestContext context, BaseTransferActivity rawActivity,
            QName qPrototype)
        {
            var baseActivity = CreateBaseActivity<RestrictionActivity>(context, rawActivity, qPrototype);
            var ra = rawActivity as TransferRestrictionActivity;
            baseActivity.RestrictionDescription = ra.RestrictionDescription;
            baseActivity.RestrictionExpression = ra.RestrictionExpression;
            baseActivity.RestrictionFailText = ra.RestrictionFailText;
            baseActivity.RestrictionRule = GetDatabaseId(context, ra.RestrictionRule);
            return baseActivity;
        }

        /// <summary>
        /// Imports an email activity. Receivers, ReceiversEmails and AttachmentActivities must be
        /// non-null, because each of them is enumerated.
        /// </summary>
        private static BaseActivity ToEmailActivity(RequestContext context, BaseTransferActivity rawActivity,
            QName qPrototype)
        {
            var baseActivity = CreateBaseActivity<EmailActivity>(context, rawActivity, qPrototype);
            var ea = rawActivity as TransferEmailActivity;

            baseActivity.Body = ea.Body;
            baseActivity.SenderName = ea.SenderName;

            baseActivity.Subject = ea.Subject;
            baseActivity.ConfirmBeforeSend = ea.ConfirmBeforeSend;
            // Each receiver resolves independently, so one list can mix ids found by uid with
            // relative ids used as they are.
            baseActivity.Receivers = ea.Receivers.Select(r => GetDatabaseId(context, r)).ToList();
            baseActivity.ReceiversEmails = ea.ReceiversEmails.ToList();
            baseActivity.AttachmentActivities =
                ea.AttachmentActivities
                    .Select(a => ToSourceAttachmentActivity(context, a, qPrototype))
                    .ToList();

            return baseActivity;
        }

        /// <summary>
        /// This is the single outbound id helper: a null id gives null. The uid is read from
        /// ctx.Axioms, and PersistentId is null when no Uid fact exists. For an id with a Uid fact,
        /// the result carries the display name, that uid string and the id's client string.
        /// </summary>
        private static TransferInstance GetTransferId(RequestContext ctx, QName id)
        {
            if (id == null)
            {
                return null;
            }
            var uid = ctx.Axioms.GetFact(id, Names.Common.Uid);
            return new TransferInstance
            {
                Name = ctx.GetInstanceName(id),
                PersistentId = uid == null ? null : uid.GetValueOrDefault<string>(),
                RelativeId = id.ToClientString()
            };
        }

        /// <summary>
        /// This is the inverse of GetDatabaseId's outbound partner, GetTransferId. When
        /// PersistentId is not blank, the first subject in ctx.Axioms whose Uid equals it wins. If
        /// there is no match, or the uid is null or whitespace, the relative id is parsed instead.
        /// For example, if the target holds that uid under another QName, that QName is returned.
        /// </summary>
        private static QName GetDatabaseId(RequestContext ctx, TransferInstance instance)
        {
            if (instance == null)
            {
                return null;
            }
            QName result = null;
            if (!string.IsNullOrWhiteSpace(instance.PersistentId))
            {
                result = ctx.Axioms.GetSubjects(Names.Common.Uid, Literals.CreateLiteral(instance.PersistentId))
                    .FirstOrDefault();
            }
            // The fallback uses the relative id as it is, so an object with no uid match keeps the
            // id it had in the transfer model.
            return result ?? instance.RelativeId.ToQName();
        }

        /// <summary>
        /// Imports a comment activity. Only the value expression is added to the common fields.
        /// </summary>
        private static BaseActivity ToCommentActivity(RequestContext context, BaseTransferActivity rawActivity,
            QName qPrototype)
        {
            var baseActivity = CreateBaseActivity<CommentActivity>(context, rawActivity, qPrototype);
            var ca = rawActivity as TransferCommentActivity;

            baseActivity.ValueExpression = ca.ValueExpression;

            return baseActivity;
        }

        /// <summary>
        /// Builds the fields shared by every imported activity. qPrototype is required, so even
        /// nested activities fail when their parent passes a null prototype.
        /// </summary>
        private static T CreateBaseActivity<T>(RequestContext context, BaseTransferActivity activity,
            QName qPrototype) where T : BaseActivity, new()
        {
            if (qPrototype == null)
            {
                throw new ArgumentNullException("qPrototype");
            }

            // The prototype the activity came from is resolved to a local id, so it can be
            // compared with the prototype it is now applied to.
            var transferedSourcePrototypeId = GetDatabaseId(context, activity.SourcePrototype);


            // The source prototype of the result is always the caller's qPrototype, never the
            // exported one.
            var sourcePrototypeId = qPrototype;
            var targetPrototypeId = GetDatabaseId(context, activity.TargetPrototype);
            var databaseActivityId = GetDatabaseId(context, activity.Id);

            // Equals(object, object) also treats two nulls as equal. If the exported source
            // resolves to something other than qPrototype, for example an activity exported from
            // prototype P and applied to Q, the resolved activity Id is discarded.
            var sourceWasChanged = !Equals(transferedSourcePrototypeId, qPrototype);

            if (sourceWasChanged)
            {
                databaseActivityId = null;
            }

            // Uid always comes from the exported persistent id, even when Id was cleared above.
            // activity.Id must therefore be non-null.
            var baseActivity = new T
            {
                Id = databaseActivityId,
                Uid = activity.Id.PersistentId,
                Name = activity.Name,
                ActivityType = _converters.ActivityTypeMap.Resolve(activity.ActivityType),
                SourcePrototype = sourcePrototypeId,
                TargetPrototype = targetPrototypeId,
                Order = activity.Order,
                ConditionExpression = activity.ConditionExpression,
                IsAsync = activity.IsAsync,
                IsSafe = activity.IsSafe
            };
            return baseActivity;
        }

        /// <summary>
        /// Imports a reference object activity. Its nested activities are applied to its target
        /// prototype, not to qPrototype.
        /// </summary>
        private static ReferenceObjectActivity ToReferenceObjectActivity(RequestContext context,
            BaseTransferActivity activityRaw, QName qPrototype)
        {
            var result = CreateBaseActivity<ReferenceObjectActivity>(context, activityRaw, qPrototype);
            // The target prototype is resolved again, and the target container is taken as the
            // first subject in context.Model whose PrototypeId is that prototype. With no such
            // subject, TargetContainer is null.
            if (activityRaw.TargetPrototype != null)
            {
                result.TargetPrototype = GetDatabaseId(context, activityRaw.TargetPrototype);
                result.TargetContainer =
                    context.Model.GetSubjects(Names.Container.PrototypeId, result.TargetPrototype).FirstOrDefault();
            }
            var activity = activityRaw as TransferReferenceObjectActivity;
            if (activity == null)
            {
                return null;
            }
            result.ReferenceExpression = activity.ReferenceExpression;
            // The resolved activity id is held only in this local variable; the base already set
            // the result's Id.
            var activityId = GetDatabaseId(context, activityRaw.Id);

            // The target property uses its relative id directly, with no uid lookup. It is kept
            // only when Axioms records it as a PropertyTemplate; otherwise TargetProperty stays
            // unset.
            if (activity.TargetProperty != null)
            {
                var targetPropertyId = activity.TargetProperty.RelativeId.ToQName();
                if (context.Axioms.HasFact(targetPropertyId, Calbetro.Logics.Names.Common.A, Names.Property.PropertyTemplate))
                {
                    result.TargetProperty = targetPropertyId;
                }
            }
            result.ActionType = _converters.ActionTypeMap.Resolve(activity.ActionType);
            // Nested activities get result.TargetPrototype as their prototype. If the transfer
            // activity had no target prototype, each nested activity makes CreateBaseActivity
            // throw. Nulls from unknown nested types are kept in the list.
            result.Activities = activity.Activities.Select(x => ToActivity(x, context, result.TargetPrototype)).ToList();
            return result;
        }

        /// <summary>
        /// Imports an object property activity. Its target property goes through the same
        /// PropertyTemplate check as the reference activity.
        /// </summary>
        private static ObjectPropertyActivity ToObjectPropertyActivity(RequestContext context,
            BaseTransferActivity activityRaw, QName prototype)
        {
            var activity = CreateBaseActivity<ObjectPropertyActivity>(context, activityRaw, prototype);
            var ta = activityRaw as TransferObjectPropertyActivity;
            if (ta == null)
            {
                return null;
            }

            activity.ActionType = _converters.ActionTypeMap.Resolve(ta.ActionType);
            activity.ValueExpression = ta.ValueExpression;
            if (ta.TargetProperty != null)
            {
                var targetPropertyId = ta.TargetProperty.RelativeId.ToQName();

                // A property id that the target does not know as a PropertyTemplate is dropped,
                // and the activity keeps no target property.
                if (context.Axioms.HasFact(targetPropertyId, Calbetro.Logics.Names.Common.A, Names.Property.PropertyTemplate))
                {
                    activity.TargetProperty = targetPropertyId;
                }
            }
            return activity;
        }

        /// <summary>
        /// Imports a source attachment activity. It is reached through the dispatch table and also
        /// directly for service call and email attachments.
        /// </summary>
        private static SourceAttachmentActivity ToSourceAttachmentActivity(RequestContext context,
            BaseTransferActivity activityRaw, QName qPrototype)
        {
            var activity = CreateBaseActivity<SourceAttachmentActivity>(context, activityRaw, qPrototype);
            var sa = activityRaw as TransferSourceAttachmentActivity;

            if (sa == null)
            {
                return null;
            }

            activity.AttachType = _converters.SourceAttachTypeMap.Resolve(sa.AttachType);
            activity.ReferenceExpression = sa.ReferenceExpression;
            // ExportTemplates and Attachments are enumerated without a guard. The outbound side
            // always writes non-null lists for them.
            activity.ExportTemplates = sa.ExportTemplates.Select(x => x.ToQName()).ToList();
            activity.Attachments = sa.Attachments.Select(ToAttachment).ToList();

            if (sa.TargetProperty != null)
            {
                var targetPropertyId = sa.TargetProperty.RelativeId.ToQName();
                // The target property is kept only if it is a known PropertyTemplate, in the same
                // way as the other inbound activity kinds.
                if (context.Axioms.HasFact(targetPropertyId, Calbetro.Logics.Names.Common.A, Names.Property.PropertyTemplate))
                {
                    activity.TargetProperty = targetPropertyId;
                }
            }

            activity.FilterExpression = sa.FilterExpression;
            // The target container is resolved by uid first and then by relative id.
            activity.TargetContainer = GetDatabaseId(context, sa.TargetContainer);

            return activity;
        }

        /// <summary>
        /// Imports a transition activity. Only the transition is added to the common fields.
        /// </summary>
        private static TransitionActivity ToTransitionActivity(RequestContext context, BaseTransferActivity activityRaw, QName qPrototype)
        {
            var activity = CreateBaseActivity<TransitionActivity>(context, activityRaw, qPrototype);
            var sa = activityRaw as TransferTransitionActivity;

            if (sa == null)
            {
                return null;
            }

            var transitionSource = GetDatabaseId(context, activityRaw.SourcePrototype);

            var transition = sa.Transition;

            // Without a TransferContext, an empty map is used, so every transition falls through
            // to its own relative id.
            var transitionsMap = context.TransferContext == null
                ? new Dictionary<QName, QName>()
                : context.TransferContext.WorkflowTransitionsIdsMap;

            // A null transition or a blank relative id leaves Transition unset.
            if (transitionsMap != null && !string.IsNullOrWhiteSpace(transition?.RelativeId))
            {
                var transitionQName = transition.RelativeId.ToQName();
                // A mapped transition takes its new id. For example, with X mapped to Y, X becomes
                // Y, while an unmapped X stays X.
                if (transitionsMap.ContainsKey(transitionQName))
                {
                    activity.Transition = transitionsMap[transitionQName];
                }
                else
                {
                    activity.Transition = transitionQName;
                }
            }

            return activity;
        }

        /// <summary>
        /// Imports an upload activity. Each source is converted through the dispatch table with the
        /// same prototype.
        /// </summary>
        private static UploadAttachmentActivity ToUploadAttachmentActivity(RequestContext context,
            BaseTransferActivity activityRaw, QName qPrototype)
        {
            var activity = CreateBaseActivity<UploadAttachmentActivity>(context, activityRaw, qPrototype);
            var sa = activityRaw as TransferUploadAttachmentActivity;

            if (sa == null)
            {
                return null;
            }

            // OfType keeps only SourceAttachmentActivity results, so nulls and sources of any
            // other kind are dropped.
            activity.Sources = sa.Sources.Select(x => ToActivity(x, context, qPrototype))
                .OfType<SourceAttachmentActivity>().ToList();

            return activity;
        }

        /// <summary>
        /// Rebuilds an attachment. Id must be present, because it is parsed with ToQName without a
        /// null check.
        /// </summary>
        private static Attachment ToAttachment(TransferAttachment attachment)
        {
            return new Attachment
            {
                FileName = attachment.FileName,
                FileUid = attachment.FileUid,
                HttpUri = attachment.HttpUri,
                Id = attachment.Id.ToQName(),
                StreamId = attachment.StreamId
            };
        }

        /// <summary>
        ///     Конвертация из WorkflowConfiguration в TransferWorkflowConfiguration.
        /// </summary>
        /// <param name="configuration">Конфигурация workflow-процесса(ДОМ).</param>
        /// <param name="context">Контекст.</param>
        /// <returns>Конфигурация для трансфера.</returns>
        public static TransferWorkflowConfiguration ToTransferWorkflowConfiguration(this WorkflowConfiguration configuration,
            RequestContext context)
        {
            // A missing configuration exports as null. Inside it, however, Events, Gateways and
            // Transitions must each be non-null, because they are enumerated directly.
            if (configuration == null)
                return null;

            // The configuration id is optional and becomes a client string only when set. The
            // three top-level lists keep their order.
            return new TransferWorkflowConfiguration()
            {
                Id = configuration.Id == null ? null : configuration.Id.ToClientString(),
                Uid = configuration.Uid,
                Events = configuration.Events.Select(x => x.ToTransferWorkflowEventConfiguration(context)).ToList(),
                Gateways =
                    configuration.Gateways.Select(x => x.ToTransferWorkflowParallelGateway())
                        .ToList(),
                Transitions =
                    configuration.Transitions.Select(x => x.ToTransferWorkflowTransitionConfiguration(context)).ToList()
            };
        }

        /// <summary>
        ///     Конвертация из WorkflowEventConfiguration в TransferWorkflowEventConfiguration.
        /// </summary>
        /// <param name="eventConfig">Конфигурация события.</param>
        /// <param name="context">Контекст.</param>
        /// <returns>Конфигурация события для экспорта в модуль трансфера.</returns>
        private static TransferWorkflowEventConfiguration ToTransferWorkflowEventConfiguration(
            this WorkflowEventConfiguration eventConfig, RequestContext context)
        {
            // Every nested collection keeps null as null instead of becoming an empty list, so the
            // import can tell "absent" from "empty". Only the web service calls need the context,
            // to read endpoint uids.
            return new TransferWorkflowEventConfiguration
            {
                Id = eventConfig.Id == null ? null : eventConfig.Id.ToClientString(),
                Uid = eventConfig.Uid,
                Name = eventConfig.Name,
                Type = _converters.WorkflowEventTypeMap.Resolve(eventConfig.Type),
                AutoFillFields =
                    eventConfig.AutoFillFields == null
                        ? null
                        : eventConfig.AutoFillFields.Select(ToTransferTrigger).ToList(),
                ConditionalTransitions =
                    eventConfig.ConditionalTransitions == null
                        ? null
                        : eventConfig.ConditionalTransitions.Select(ToTransferTransitionRule).ToList(),
                CustomNotifications =
                    eventConfig.CustomNotifications == null
                        ? null
                        : eventConfig.CustomNotifications.Select(ToTransferCustomNotification).ToList(),
                DataAccess =
                    eventConfig.DataAccess == null
                        ? null
                        : eventConfig.DataAccess.Select(ToTransferPropertyAccess).ToList(),
                Layout = eventConfig.Layout,
                State = eventConfig.State == null ? null : eventConfig.State.ToTransferWorkflowState(),
                TaskRule = eventConfig.TaskRule == null ? null : eventConfig.TaskRule.ToTransferTaskRule(),
                TimebasedTransition =
                    eventConfig.TimebasedTransition == null
                        ? null
                        : eventConfig.TimebasedTransition.ToTransferTransitionRule(),
                Validators =
                    eventConfig.Validators == null
                        ? null
                        : eventConfig.Validators.Select(ToTransferValidationRule).ToList(),
                WebServiceCalls =
                    eventConfig.WebServiceCalls == null
                        ? null
                        : eventConfig.WebServiceCalls.Select(x => ToTransferWebServiceCall(x, context)).ToList()
            };
        }

        /// <summary>
        ///     Конвертация из WorkflowParallelGateway в TransferWorkflowParallelGateway.
        /// </summary>
        /// <param name="gateway">Параллельный шлюз.</param>
        /// <returns>Параллельный шлюз для трансфера.</returns>
        private static TransferWorkflowParallelGateway ToTransferWorkflowParallelGateway(
            this WorkflowParallelGateway gateway)
        {
            // A gateway is flattened with its state and its optional peer id. The gateway type
            // goes through the shared enum map.
            return new TransferWorkflowParallelGateway
            {
                Id = gateway.Id == null ? null : gateway.Id.ToClientString(),
                Name = gateway.Name,
                Type = _converters.WorkflowParallelGatewayTypeMap.Resolve(gateway.Type),
                Uid = gateway.Uid,
                Layout = gateway.Layout,
                State = gateway.State == null ? null : gateway.State.ToTransferWorkflowState(),
                Peer = gateway.Peer == null ? null : gateway.Peer.ToClientString()
            };
        }

        /// <summary>
        ///     Конвертация из WorkflowTransitionConfiguration в TransferWorkflowTransitionConfiguration.
        /// </summary>
        /// <param name="transitionConfig">Конфигурация переходов.</param>
        /// <returns>Конфигурация переходов.</returns>
        private static TransferWorkflowTransitionConfiguration ToTransferWorkflowTransitionConfiguration(
            this WorkflowTransitionConfiguration transitionConfig, RequestContext context)
        {
            // The transition's source and target are written both as id strings and as uids.
            // Actors become plain id strings with no uid.
            return new TransferWorkflowTransitionConfiguration
            {
                Id = transitionConfig.Id == null ? null : transitionConfig.Id.ToClientString(),
                Name = transitionConfig.Name,
                Uid = transitionConfig.Uid,
                AutoFillFields =
                    transitionConfig.AutoFillFields == null
                        ? null
                        : transitionConfig.AutoFillFields.Select(ToTransferTrigger).ToList(),
                CustomNotifications =
                    transitionConfig.CustomNotifications == null
                        ? null
                        : transitionConfig.CustomNotifications.Select(ToTransferCustomNotification).ToList(),
                Validators =
                    transitionConfig.Validators == null
                        ? null
                        : transitionConfig.Validators.Select(ToTransferValidationRule).ToList(),
                WebServiceCalls =
                    transitionConfig.WebServiceCalls == null
                        ? null
                        : transitionConfig.WebServiceCalls.Select(x => ToTransferWebServiceCall(x, context)).ToList(),
                Actors = transitionConfig.Actors == null ? null : transitionConfig.Actors.Select(x => x.ToClientString()).ToList(),
                Source = transitionConfig.Source == null ? null : transitionConfig.Source.ToClientString(),
                SourceUid = transitionConfig.SourceUid,
                Target = transitionConfig.Target == null ? null : transitionConfig.Target.ToClientString(),
                TargetUid = transitionConfig.TargetUid
            };
        }

        /// <summary>
        ///     Конвертация в триггер для модели трансфера.
        /// </summary>
        private static TransferTrigger ToTransferTrigger(this Trigger trigger)
        {
            // A trigger is flattened field by field. Its action and data type go through the enum
            // maps, and its optional ids become client strings.
            return new TransferTrigger
            {
                Id = trigger.Id == null ? null : trigger.Id.ToClientString(),
                Action = _converters.TriggerActionMap.Resolve(trigger.Action),
                DataType = _converters.PropertyDataTypeMap.Resolve(trigger.DataType),
                Event = trigger.Event == null ? null : trigger.Event.ToClientString(),
                Expression = trigger.Expression,
                Field = trigger.Field == null ? null : trigger.Field.ToClientString()
            };
        }

        /// <summary>
        ///     Конвертация в TransferTransitionRule.
        /// </summary>
        private static TransferTransitionRule ToTransferTransitionRule(this TransitionRule transitionRule)
        {
            // Order is copied as it is, so conditional transitions can be evaluated in the same
            // sequence after import.
            return new TransferTransitionRule
            {
                Id = transitionRule.Id == null ? null : transitionRule.Id.ToClientString(),
                Expression = transitionRule.Expression,
                Order = transitionRule.Order,
                Transition = transitionRule.Transition == null ? null : transitionRule.Transition.ToClientString()
            };
        }

        /// <summary>
        ///     Конвертация в TransferCustomNotification.
        /// </summary>
        private static TransferCustomNotification ToTransferCustomNotification(
            this CustomNotification notificationSettings)
        {
            // Attachments reuse ToTransferAttachment. Receivers and export templates become plain
            // id strings, not TransferInstance records.
            return new TransferCustomNotification
            {
                Id = notificationSettings.Id == null ? null : notificationSettings.Id.ToClientString(),
                Body = notificationSettings.Body,
                AddAttachmentFromItem = notificationSettings.AddAttachmentFromItem,
                Attachments =
                    notificationSettings.Attachments == null
                        ? null
                        : notificationSettings.Attachments.Select(ToTransferAttachment).ToList(),
                ConfirmBeforeSend = notificationSettings.ConfirmBeforeSend,
                ItemExportTemplates =
                    notificationSettings.ItemExportTemplates == null
                        ? null
                        : notificationSettings.ItemExportTemplates.Select(x => x.ToClientString()).ToList(),
                Receivers =
                    notificationSettings.Receivers == null
                        ? null
                        : notificationSettings.Receivers.Select(x => x.ToClientString()).ToList(),
                ReceiversEmails = notificationSettings.ReceiversEmails,
                SendCondition = notificationSettings.SendCondition,
                SenderName = notificationSettings.SenderName,
                Subject = notificationSettings.Subject
            };
        }

        /// <summary>
        ///     Конвертация в TransferPropertyAccess.
        /// </summary>
        private static TransferPropertyAccess ToTransferPropertyAccess(this PropertyAccess accessSettings)
        {
            // The property access Id is copied unchanged, without any QName conversion;
            // ToPropertyAccess does the same in the other direction.
            return new TransferPropertyAccess
            {
                Id = accessSettings.Id,
                Access = _converters.AccessTypeMap.Resolve(accessSettings.Access)
            };
        }

        /// <summary>
        ///     Конвертация в TransferWorkflowState.
        /// </summary>
        private static TransferWorkflowState ToTransferWorkflowState(this WorkflowState state)
        {
            // A workflow state is reduced to its id string, name and uid.
            return new TransferWorkflowState
            {
                Id = state.Id == null ? null : state.Id.ToClientString(),
                Name = state.Name,
                Uid = state.Uid
            };
        }

        /// <summary>
        ///     Конвертация в TransferTaskRule.
        /// </summary>
        private static TransferTaskRule ToTransferTaskRule(this TaskRule rule)
        {
            // Subtasks recurse through this same method, so a task rule tree of any depth is
            // exported with its shape unchanged.
            return new TransferTaskRule
            {
                Id = rule.Id == null ? null : rule.Id.ToClientString(),
                AutoFillFields =
                    rule.AutoFillFields == null ? null : rule.AutoFillFields.Select(ToTransferTrigger).ToList(),
                EnableTaskAssignmentRules = rule.EnableTaskAssignmentRules,
                PossibleAssignees =
                    rule.PossibleAssignees == null
                        ? null
                        : rule.PossibleAssignees.Select(x => x.ToClientString()).ToList(),
                Subtasks =
                    rule.Subtasks == null ? null : rule.Subtasks.Select(ToTransferTaskRule).ToList()
            };
        }

        /// <summary>
        ///     Конвертация в TransferValidationRule.
        /// </summary>
        private static TransferValidationRule ToTransferValidationRule(this ValidationRule rule)
        {
            // A validation rule is copied field by field, with its optional id turned into a
            // client string.
            return new TransferValidationRule
            {
                Id = rule.Id == null ? null : rule.Id.ToClientString(),
                Expression = rule.Expression,
                Description = rule.Description,
                ErrorMessage = rule.ErrorMessage
            };
        }

        /// <summary>
        ///     Конвертация в TransferWebServiceCall.
        /// </summary>
        private static TransferWebServiceCall ToTransferWebServiceCall(this WebServiceCall webServiceCall,
            RequestContext context)
        {
            // The endpoint is exported twice: as an id string and as a uid from context.GetUId. On
            // import only EndpointUid is used to find the endpoint.
            var endpointId = webServiceCall.Endpoint;
            return new TransferWebServiceCall
            {
                Id = webServiceCall.Id == null ? null : webServiceCall.Id.ToClientString(),
                Name = webServiceCall.Name,
                Uid = webServiceCall.Uid,
                Condition = webServiceCall.Condition,
                Endpoint = endpointId == null ? null : endpointId.ToClientString(),
                EndpointUid = context.GetUId(endpointId),
                Request = webServiceCall.Request == null ? null : webServiceCall.Request.ToTransferWebServiceCallRequest(),
                Response = webServiceCall.Response == null ? null : webServiceCall.Response.ToTransferWebServiceCallResponse(context)
            };
        }

        /// <summary>
        ///     Конвертация в TransferWebServiceCallRequest.
        /// </summary>
        private static TransferWebServiceCallRequest ToTransferWebServiceCallRequest(this WebServiceCallRequest request)
        {
            // The HTTP method goes through the shared HttpMethodMap; the body, headers and query
            // are copied unchanged.
            return new TransferWebServiceCallRequest
            {
                Body = request.Body,
                Headers = request.Headers,
                Method = _converters.HttpMethodMap.Resolve(request.Method),
                Query = request.Query
            };
        }

        /// <summary>
        ///     Конвертация в TransferWebServiceCallResponse.
        /// </summary>
        private static TransferWebServiceCallResponse ToTransferWebServiceCallResponse(this WebServiceCallResponse response, RequestContext ctx)
        {
            // TransitionOnFail is exported as a TransferInstance with its uid. Null ParseRules
            // stay null.
            return new TransferWebServiceCallResponse
            {
                ExpectedStatusCode = response.ExpectedStatusCode,
                TransitionOnFail = GetTransferId(ctx, response.TransitionOnFail),
                ParseRules = response.ParseRules == null
                    ? null
                    : response.ParseRules.Select(r =>ToTransferParseRule(r, ctx)).ToList()
            };
        }

        /// <summary>
        ///     Конвертация в TransferParseRule.
        /// </summary>
        private static TransferParseRule ToTransferParseRule(this ParseRule rule, RequestContext ctx)
        {
            // The parse rule's field is exported with its uid, so the import can resolve it
            // through GetDatabaseId.
            return new TransferParseRule
            {
                Field = GetTransferId(ctx, rule.Field),
                Method = _converters.ParseMethodMap.Resolve(rule.Method),
                Path = rule.Path
            };
        }

        /// <summary>
        ///     Конвертация из TransferWorkflowConfiguration в WorkflowConfiguration.
        /// </summary>
        /// <param name="configuration">Конфигурация для трансфера.</param>
        /// <param name="context">Контекст.</param>
        /// <param name="create">Устанавливается при вызове метода в рамках создания конфигурации.</param>
        /// <returns>Конфигурация workflow-процесса(ДОМ).</returns>
        public static WorkflowConfiguration ToWorkflowConfiguration(this TransferWorkflowConfiguration configuration,
            RequestContext context,
            bool create)
        {
            // Unlike the export, this method has no null guard for the configuration itself. The
            // create flag only reaches the transition rules, conditional and time-based, where it
            // decides whether ids are remapped.
            return new WorkflowConfiguration()
            {
                Id = configuration.Id == null ? null : configuration.Id.ToQName(),
                Uid = configuration.Uid,
                Events = configuration.Events.Select(x => x.ToWorkflowEventConfiguration(context, create)).ToList(),
                Gateways =
                    configuration.Gateways.Select(x => x.ToWorkflowParallelGateway())
                        .ToList(),
                Transitions =
                    configuration.Transitions.Select(x => x.ToWorkflowTransitionConfiguration(context)).ToList()
            };
        }

        /// <summary>
        ///     Конвертация из TransferWorkflowEventConfiguration в WorkflowEventConfiguration.
        /// </summary>
        /// <param name="eventConfig">Конфигурация события.</param>
        /// <param name="context">Контекст.</param>
        /// <param name="create">Устанавливается при вызове метода в рамках создания конфигурации.</param>
        /// <returns>Конфигурация события(ДОМ).</returns>
        private static WorkflowEventConfiguration ToWorkflowEventConfiguration(
            this TransferWorkflowEventConfiguration eventConfig, RequestContext context, bool create)
        {
            // Null nested collections stay null. Notifications, task rules and web service calls
            // need the context for export templates, account mapping and endpoint lookup.
            return new WorkflowEventConfiguration()
            {
                Id = eventConfig.Id == null ? null : eventConfig.Id.ToQName(),
                Uid = eventConfig.Uid,
                Name = eventConfig.Name,
                Type = _converters.WorkflowEventTypeMap.Resolve(eventConfig.Type),
                AutoFillFields =
                    eventConfig.AutoFillFields == null
                        ? null
                        : eventConfig.AutoFillFields.Select(x => x.ToTrigger()).ToList(),
                ConditionalTransitions =
                    eventConfig.ConditionalTransitions == null
                        ? null
                        : eventConfig.ConditionalTransitions.Select(x => x.ToTransitionRule(context, create)).ToList(),
                CustomNotifications =
                    eventConfig.CustomNotifications == null
                        ? null
                        : eventConfig.CustomNotifications.Select(x => x.ToCustomNotification(context)).ToList(),
                DataAccess =
                    eventConfig.DataAccess == null
                        ? null
                        : eventConfig.DataAccess.Select(x => x.ToPropertyAccess()).ToList(),
                Layout = eventConfig.Layout,
                State = eventConfig.State == null ? null : eventConfig.State.ToWorkflowState(),
                TaskRule = eventConfig.TaskRule == null ? null : eventConfig.TaskRule.ToTaskRule(context),
                TimebasedTransition =
                    eventConfig.TimebasedTransition == null
                        ? null
                        : eventConfig.TimebasedTransition.ToTransitionRule(context, create),
                Validators =
                    eventConfig.Validators == null
                        ? null
                        : eventConfig.Validators.Select(x => x.ToValidationRule()).ToList(),
                WebServiceCalls =
                    eventConfig.WebServiceCalls == null
                        ? null
                        : eventConfig.WebServiceCalls.Select(x => x.ToWebServiceCall(context)).ToList()
            };
        }

        /// <summary>
        ///     Конвертация из TransferWorkflowParallelGateway в WorkflowParallelGateway.
        /// </summary>
        /// <param name="gateway">Параллельный шлюз для трансфера.</param>
        /// <returns>Параллельный шлюз.</returns>
        private static WorkflowParallelGateway ToWorkflowParallelGateway(
            this TransferWorkflowParallelGateway gateway)
        {
            // A gateway is rebuilt with its type resolved back through the shared map and its
            // optional peer parsed as a QName.
            return new WorkflowParallelGateway()
            {
                Id = gateway.Id == null ? null : gateway.Id.ToQName(),
                Name = gateway.Name,
                Type = _converters.WorkflowParallelGatewayTypeMap.Resolve(gateway.Type),
                Uid = gateway.Uid,
                Layout = gateway.Layout,
                State = gateway.State == null ? null : gateway.State.ToWorkflowState(),
                Peer = gateway.Peer == null ? null : gateway.Peer.ToQName()
            };
        }

        /// <summary>
        ///     Конвертация из TransferWorkflowTransitionConfiguration в WorkflowTransitionConfiguration.
        /// </summary>
        /// <param name="transitionConfig">Конфигурация переходов.</param>
        /// <returns>Конфигурация переходов.</returns>
        private static WorkflowTransitionConfiguration ToWorkflowTransitionConfiguration(
            this TransferWorkflowTransitionConfiguration transitionConfig, RequestContext context)
        {
            // Actors pass through FixAccounts, which can replace or drop entries, so the imported
            // list may be shorter than the exported one.
            return new WorkflowTransitionConfiguration()
            {
                Id = transitionConfig.Id == null ? null : transitionConfig.Id.ToQName(),
                Name = transitionConfig.Name,
                Uid = transitionConfig.Uid,
                AutoFillFields =
                    transitionConfig.AutoFillFields == null
                        ? null
                        : transitionConfig.AutoFillFields.Select(x => x.ToTrigger()).ToList(),
                CustomNotifications =
                    transitionConfig.CustomNotifications == null
                        ? null
                        : transitionConfig.CustomNotifications.Select(x => x.ToCustomNotification(context)).ToList(),
                Validators =
                    transitionConfig.Validators == null
                        ? null
                        : transitionConfig.Validators.Select(x => x.ToValidationRule()).ToList(),
                WebServiceCalls =
                    transitionConfig.WebServiceCalls == null
                        ? null
                        : transitionConfig.WebServiceCalls.Select(x => x.ToWebServiceCall(context)).ToList(),
                Actors =
                    transitionConfig.Actors == null
                        ? null
                        : FixAccounts(context.TransferContext, transitionConfig.Actors.Select(x => x.ToQName())),
                Source = transitionConfig.Source == null ? null : transitionConfig.Source.ToQName(),
                SourceUid = transitionConfig.SourceUid,
                Target = transitionConfig.Target == null ? null : transitionConfig.Target.ToQName(),
                TargetUid = transitionConfig.TargetUid
            };
        }

        /// <summary>
        ///     Конвертация в триггер для модели ДОМ.
        /// </summary>
        private static Trigger ToTrigger(this TransferTrigger trigger)
        {
            // This is the inverse of ToTransferTrigger; optional ids are parsed back only when
            // present.
            return new Trigger
            {
                Id = trigger.Id == null ? null : trigger.Id.ToQName(),
                Action = _converters.TriggerActionMap.Resolve(trigger.Action),
                DataType = _converters.PropertyDataTypeMap.Resolve(trigger.DataType),
                Event = trigger.Event == null ? null : trigger.Event.ToQName(),
                Expression = trigger.Expression,
                Field = trigger.Field == null ? null : trigger.Field.ToQName()
            };
        }

        /// <summary>
        ///     Конвертация в TransitionRule для модели ДОМ.
        /// </summary>
        private static TransitionRule ToTransitionRule(this TransferTransitionRule transitionRule,
            RequestContext context, bool create)
        {
            // The id, expression and order are copied directly; the target transition is resolved
            // below.
            var result = new TransitionRule
            {
                Id = transitionRule.Id == null ? null : transitionRule.Id.ToQName(),
                Expression = transitionRule.Expression,
                Order = transitionRule.Order
            };

            // A rule without a transition keeps Transition unset.
            if (transitionRule.Transition != null)
            {
                // When the import does not create the configuration, the transition is remapped
                // through WorkflowTransitionsIdsMap, which requires a TransferContext. For
                // example, X mapped to Y gives Y, and an unmapped X stays X.
                if (!create)
                {
                    var workflowTransitionsIdsMap = context.TransferContext.WorkflowTransitionsIdsMap;

                    QName newQName;
                    if (workflowTransitionsIdsMap.TryGetValue(transitionRule.Transition.ToQName(),
                        out newQName))
                    {
                        result.Transition = newQName;
                    }
                    else
                    {
                        result.Transition = transitionRule.Transition.ToQName();
                    }
                }
                else
                {
                    // When the configuration is being created, the transition id from the transfer
                    // model is used unchanged.
                    result.Transition = transitionRule.Transition == null
                        ? null
                        : transitionRule.Transition.ToQName();
                }
            }
            return result;
        }

        /// <summary>
        ///     Конвертация в CustomNotification для модели ДОМ.
        /// </summary>
        private static CustomNotification ToCustomNotification(this TransferCustomNotification notificationSettings,
            RequestContext context)
        {
            // The map from exported export template ids to their imported ids is read here; this
            // requires TransferContext to be set.
            var exportTemplateIdsMap = context.TransferContext.ExportTemplateIdsMap;
            var templateFromNotification = notificationSettings.ItemExportTemplates;
            var templates = new List<QName>();

            if (templateFromNotification != null)
            {
                var templatesToGet = templateFromNotification.Select(x => x.ToQName()).ToList();
                // The loop runs over the map's keys, not over the notification's list. Ids that
                // are not in the map are dropped, duplicates collapse, and the order follows the
                // map. For example, [A, C] with the map {A→A2, B→B2} gives [A2].
                templates.AddRange(exportTemplateIdsMap.Keys.Where(templatesToGet.Contains).Select(
                    oldId => exportTemplateIdsMap[oldId]));
            }

            // ItemExportTemplates is never null here: a notification without templates gets an
            // empty list.
            return new CustomNotification()
            {
                Id = notificationSettings.Id == null ? null : notificationSettings.Id.ToQName(),
                Body = notificationSettings.Body,
                AddAttachmentFromItem = notificationSettings.AddAttachmentFromItem,
                Attachments =
                    notificationSettings.Attachments == null
                        ? null
                        : notificationSettings.Attachments.Select(ToAttachment).ToList(),
                ConfirmBeforeSend = notificationSettings.ConfirmBeforeSend,
                ItemExportTemplates = templates,
                Receivers =
                    notificationSettings.Receivers == null
                        ? null
                        : notificationSettings.Receivers.Select(x => x.ToQName()).ToList(),
                ReceiversEmails = notificationSettings.ReceiversEmails,
                SendCondition = notificationSettings.SendCondition,
                SenderName = notificationSettings.SenderName,
                Subject = notificationSettings.Subject
            };
        }

        /// <summary>
        ///     Конвертация в PropertyAccess для модели ДОМ.
        /// </summary>
        private static PropertyAccess ToPropertyAccess(this TransferPropertyAccess accessSettings)
        {
            // The Id is copied unchanged, matching ToTransferPropertyAccess.
            return new PropertyAccess
            {
                Id = accessSettings.Id,
                Access = _converters.AccessTypeMap.Resolve(accessSettings.Access)
            };
        }

        /// <summary>
        ///     Конвертация в WorkflowState для модели ДОМ.
        /// </summary>
        private static WorkflowState ToWorkflowState(this TransferWorkflowState state)
        {
            // A workflow state is rebuilt from its id, name and uid.
            return new WorkflowState()
            {
                Id = state.Id == null ? null : state.Id.ToQName(),
                Name = state.Name,
                Uid = state.Uid
            };
        }

        /// <summary>
        ///     Конвертация в TaskRule для модели ДОМ.
        /// </summary>
        private static TaskRule ToTaskRule(this TransferTaskRule rule, RequestContext context)
        {
            // Possible assignees are remapped through FixAccounts, and subtasks recurse with the
            // same context, so the same account mapping applies at every depth.
            return new TaskRule()
            {
                Id = rule.Id == null ? null : rule.Id.ToQName(),
                AutoFillFields =
                    rule.AutoFillFields == null
                        ? null
                        : rule.AutoFillFields.Select(x => x.ToTrigger()).ToList(),
                EnableTaskAssignmentRules = rule.EnableTaskAssignmentRules,
                PossibleAssignees = rule.PossibleAssignees == null
                    ? null
                    : FixAccounts(context.TransferContext,
                        rule.PossibleAssignees.Select(x => x.ToQName())),
                Subtasks = rule.Subtasks == null ? null : rule.Subtasks.Select(x => x.ToTaskRule(context)).ToList()
            };
        }

        /// <summary>
        ///     Конвертация в ValidationRule для модели ДОМ.
        /// </summary>
        private static ValidationRule ToValidationRule(this TransferValidationRule rule)
        {
            // A validation rule is rebuilt field by field.
            return new ValidationRule()
            {
                Id = rule.Id == null ? null : rule.Id.ToQName(),
                Expression = rule.Expression,
                Description = rule.Description,
                ErrorMessage = rule.ErrorMessage
            };
        }

        /// <summary>
        ///     Конвертация в WebServiceCall для модели ДОМ.
        /// </summary>
        private static WebServiceCall ToWebServiceCall(this TransferWebServiceCall webServiceCall,
            RequestContext context)
        {
            // The endpoint is looked up only by EndpointUid, through GetSubjectByUidRaw. The
            // Endpoint string only decides whether the lookup happens at all.
            var endpointId = webServiceCall.Endpoint;
            return new WebServiceCall
            {
                Id = webServiceCall.Id == null ? null : webServiceCall.Id.ToQName(),
                Name = webServiceCall.Name,
                Uid = webServiceCall.Uid,
                Condition = webServiceCall.Condition,
                Endpoint = endpointId == null ? null : context.GetSubjectByUidRaw(webServiceCall.EndpointUid),
                Request = webServiceCall.Request == null ? null : webServiceCall.Request.ToWebServiceCallRequest(),
                Response = webServiceCall.Response == null ? null : webServiceCall.Response.ToWebServiceCallResponse(context)
            };
        }

        /// <summary>
        ///     Конвертация в WebServiceCallRequest для модели ДОМ.
        /// </summary>
        private static WebServiceCallRequest ToWebServiceCallRequest(this TransferWebServiceCallRequest request)
        {
            // The Get passed to the constructor is replaced by the initializer, which runs after
            // the constructor, so the resolved method is the one that is kept.
            return new WebServiceCallRequest(HttpMethod.Get)
            {
                Body = request.Body,
                Headers = request.Headers,
                Method = _converters.HttpMethodMap.Resolve(request.Method),
                Query = request.Query
            };
        }

        /// <summary>
        ///     Конвертация в WebServiceCallResponse для модели ДОМ.
        /// </summary>
        private static WebServiceCallResponse ToWebServiceCallResponse(this TransferWebServiceCallResponse response, RequestContext ctx)
        {
            // TransitionOnFail is resolved by uid and then by relative id. It does not go through
            // WorkflowTransitionsIdsMap.
            return new WebServiceCallResponse()
            {
                ExpectedStatusCode = response.ExpectedStatusCode,
                TransitionOnFail = GetDatabaseId(ctx, response.TransitionOnFail),
                ParseRules = response.ParseRules == null
                    ? null
                    : response.ParseRules.Select(r => r.ToParseRule(ctx)).ToList()
            };
        }

        /// <summary>
        ///     Конвертация в ParseRule для модели ДОМ.
        /// </summary>
        private static ParseRule ToParseRule(this TransferParseRule rule, RequestContext ctx)
        {
            // The parse rule's field resolves by uid first, so it can bind to a property that has
            // a different QName in the target.
            return new ParseRule()
            {
                Field = GetDatabaseId(ctx, rule.Field),
                Method = _converters.ParseMethodMap.Resolve(rule.Method),
                Path = rule.Path
            };
        }

        /// <summary>
        /// Each actor is compared by its client string. A UsersMap hit is replaced by the mapped
        /// account. An id listed in TransferedProperties is kept as it is, and any other id is
        /// dropped. For example, [u1, p1, x] with UsersMap {u1→u9} and TransferedProperties {p1}
        /// gives [u9, p1]. Order and duplicates are kept.
        /// </summary>
        private static List<QName> FixAccounts(TransferContext tctx, IEnumerable<QName> actors)
        {
            var actorsResult = new List<QName>();
            // The actors sequence is enumerated exactly once here.
            foreach (var actor in actors)
            {
                var actorId = actor.ToClientString();
                string mappedActor;
                if (tctx.UsersMap.TryGetValue(actorId, out mappedActor))
                {
                    actorsResult.Add(mappedActor.ToQName());
                }
                else if (tctx.TransferedProperties.Contains(actorId))
                {
                    actorsResult.Add(actor);
                }
            }
            return actorsResult;
        }

        /// <summary>
        ///     Конвертация в модель свойства для трансфера.
        /// </summary>
        public static ImportPropertyModel ToPropertyTransferModel(this PropertyConfiguration property, RequestContext context)
        {
            // Attributes and prototypes become plain id strings, while InstanceType becomes a
            // TransferInstance with its uid. Null lists stay null.
            return new ImportPropertyModel
            {
                Id = property.Id == null ? null : property.Id.ToClientString(),
                Name = property.Name,
                Description = property.Description,
                PropertyAttributes =
                    property.PropertyAttributes == null
                        ? null
                        : property.PropertyAttributes.Select(x => x.ToClientString()).ToList(),
                Variants = property.Variants,
                PropertyPrototypes =
                    property.PropertyPrototypes == null
                        ? null
                        : property.PropertyPrototypes.Select(x => x.ToClientString()).ToList(),
                Expression = property.Expression,
                Type = property.Type,
                DataFormat = property.DataFormat,
                InstanceType = GetTransferId(context, property.InstanceType),
                TipForSourceCreation = property.TipForSourceCreation,
                TipForTargetCreation = property.TipForTargetCreation
            };
        }

        /// <summary>
        ///     Конвертация из модели свойства для трансфера в конфигурацию свойства.
        /// </summary>
        public static PropertyConfiguration ToPropertyConfiguration(this ImportPropertyModel property, RequestContext context)
        {
            // Attributes and prototypes are parsed directly as QNames, while InstanceType is
            // resolved by uid first through GetDatabaseId.
            return new PropertyConfiguration
            {
                Id = property.Id == null ? null : property.Id.ToQName(),
                Name = property.Name,
                Description = property.Description,
                PropertyAttributes =
                    property.PropertyAttributes == null
                        ? null
                        : property.PropertyAttributes.Select(x => x.ToQName()).ToList(),
                Variants = property.Variants,
                PropertyPrototypes =
                    property.PropertyPrototypes == null
                        ? null
                        : property.PropertyPrototypes.Select(x => x.ToQName()).ToList(),
                Expression = property.Expression,
                Type = property.Type,
                DataFormat = property.DataFormat,
                InstanceType = GetDatabaseId(context, property.InstanceType),
                TipForSourceCreation = property.TipForSourceCreation,
                TipForTargetCreation = property.TipForTargetCreation
            };
        }

        /// <summary>
        /// Конвертация из TransferExportTemplateModel в DictionaryForExport.
        /// </summary>
        /// <param name="model">Модель TransferExportTemplateModel.</param>
        /// <returns>DictionaryForExport.</returns>
        public static Dictionary<string, object> ExportTemplateToDictionary(this TransferExportTemplateModel model)
        {
            // The export template's Expression is stored under the "exportNameRule" key. All other
            // keys match the lower-case property names.
            return new Dictionary<string, object>
            {
                {"id", model.Id},
                {"fid", model.Fid},
                {"fileName", model.FileName},
                {"exportNameRule", model.Expression},
                {"name", model.Name},
                {"exportFormat", model.ExportFormat}
            };
        }
    }
}
