// Stand-in for the CRM server, which can't be had here: an in-memory organization service, a plug-in
// execution context, and the service provider through which the server hands both to a plug-in.
// Only the members that the plug-ins call work; the others throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmStub
{
    public class OrganizationService : IOrganizationService
    {
        public readonly List<Entity> Records = new List<Entity>();

        // Stores a copy under a new id, which is also set as its primary key attribute.
        public Guid Create(Entity entity)
        {
            // A new id is drawn even when entity already has one, whereas the CRM server uses a
            // given id.
            Entity record = new Entity(entity.LogicalName, Guid.NewGuid());
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
                record[attribute.Key] = attribute.Value;
            record[entity.LogicalName + "id"] = record.Id;
            Records.Add(record);
            return record.Id;
        }

        // Evaluates the Equal conditions of Criteria, the ColumnSet and inner LinkEntities: one row per
        // match, linked columns under "<alias>.<column>" as AliasedValue; columns that aren't set are left out.
        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only QueryExpression is handled; a FetchExpression or QueryByAttribute, which the
            // CRM server accepts, fails this cast.
            QueryExpression expression = (QueryExpression)query;
            EntityCollection result = new EntityCollection { EntityName = expression.EntityName };
            foreach (Entity record in Matching(expression.EntityName, expression.Criteria))
            {
                IEnumerable<Entity> rows = new[] { Project(new Entity(record.LogicalName, record.Id), record, expression.ColumnSet, null) };
                // Each link is joined as inner whatever its JoinOperator, and links nested inside
                // it are ignored.
                foreach (LinkEntity link in expression.LinkEntities)
                    rows = rows.SelectMany(row => Matching(link.LinkToEntityName, link.LinkCriteria)
                        .Where(linked => Equals(Key(linked, link.LinkToAttributeName), Key(record, link.LinkFromAttributeName)))
                        .Select(linked => Project(row, linked, link.Columns, link.EntityAlias ?? link.LinkToEntityName)));
                result.Entities.AddRange(rows);
            }
            return result;
        }

        private IEnumerable<Entity> Matching(string logicalName, FilterExpression filter)
        {
            // Every condition is tested as Equal against its first value, whatever its Operator;
            // the filter's Or operator and its nested Filters are ignored, though the CRM server
            // applies them.
            return Records.Where(record => record.LogicalName == logicalName && filter.Conditions
                .All(condition => Equals(Key(record, condition.AttributeName), Key(condition.Values[0]))));
        }

        // A new row holding the columns of row, then those of record that columns names.
        private static Entity Project(Entity row, Entity record, ColumnSet columns, string alias)
        {
            Entity result = new Entity(row.LogicalName, row.Id);
            foreach (KeyValuePair<string, object> attribute in row.Attributes)
                result[attribute.Key] = attribute.Value;
            foreach (KeyValuePair<string, object> attribute in record.Attributes)
                if (columns.AllColumns || columns.Columns.Contains(attribute.Key))
                    result[alias == null ? attribute.Key : alias + "." + attribute.Key] = alias == null
                        ? attribute.Value : new AliasedValue(record.LogicalName, attribute.Key, attribute.Value);
            return result;
        }

        // A lookup matches by the id of the record it points at.
        private static object Key(Entity record, string attribute)
        {
            return Key(record.Contains(attribute) ? record[attribute] : null);
        }

        private static object Key(object value)
        {
            return value is EntityReference reference ? reference.Id : value;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { throw new NotSupportedException(); }
        public void Update(Entity entity) { throw new NotSupportedException(); }
        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }
        public OrganizationResponse Execute(OrganizationRequest request) { throw new NotSupportedException(); }
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
    }

    public class PluginExecutionContext : IPluginExecutionContext
    {
        public PluginExecutionContext(IPluginExecutionContext parentContext = null)
        {
            ParentContext = parentContext;
        }

        public IPluginExecutionContext ParentContext { get; }
        public ParameterCollection InputParameters { get; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; } = new ParameterCollection();
        public Guid UserId { get; } = Guid.NewGuid();
        public int Stage => throw new NotSupportedException();
        public int Mode => throw new NotSupportedException();
        public int IsolationMode => throw new NotSupportedException();
        public int Depth => throw new NotSupportedException();
        public string MessageName => throw new NotSupportedException();
        public string PrimaryEntityName => throw new NotSupportedException();
        public Guid? RequestId => throw new NotSupportedException();
        public string SecondaryEntityName => throw new NotSupportedException();
        public Guid InitiatingUserId => throw new NotSupportedException();
        public Guid BusinessUnitId => throw new NotSupportedException();
        public Guid OrganizationId => throw new NotSupportedException();
        public string OrganizationName => throw new NotSupportedException();
        public Guid PrimaryEntityId => throw new NotSupportedException();
        public EntityImageCollection PreEntityImages => throw new NotSupportedException();
        public EntityImageCollection PostEntityImages => throw new NotSupportedException();
        public EntityReference OwningExtension => throw new NotSupportedException();
        public Guid CorrelationId => throw new NotSupportedException();
        public bool IsExecutingOffline => throw new NotSupportedException();
        public bool IsOfflinePlayback => throw new NotSupportedException();
        public bool IsInTransaction => throw new NotSupportedException();
        public Guid OperationId => throw new NotSupportedException();
        public DateTime OperationCreatedOn => throw new NotSupportedException();
    }

    public class ServiceProvider : IServiceProvider, IOrganizationServiceFactory
    {
        private readonly IPluginExecutionContext context;
        private readonly IOrganizationService service;

        public ServiceProvider(IPluginExecutionContext context, IOrganizationService service)
        {
            this.context = context;
            this.service = service;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext))
                return context;
            // Any other service, such as the ITracingService that the CRM server supplies, gives
            // null here.
            return serviceType == typeof(IOrganizationServiceFactory) ? this : null;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            // userId is ignored, whereas the CRM server runs the returned service as that user.
            return service;
        }
    }
}
