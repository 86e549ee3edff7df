// Stand-in for the Dynamics CRM 2011 organization service, which can't be had here. It serves the
// SDK's IOrganizationService contract on BasicHttpBinding and answers the two requests that
// JSModelGenerator sends, RetrieveEntityRequest and RetrieveMultipleRequest on systemform, from an
// XML data file: Organization/Entity (LogicalName, ObjectTypeCode)/Form (Name, Type, the form XML).
// Start: mono CrmServer.exe <organization data file> <port>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var host = Start(args[0], int.Parse(args[1]));
            Console.WriteLine("Listening on " + host.BaseAddresses[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Start(string dataFile, int port)
        {
            var address = new Uri(string.Format("http://127.0.0.1:{0}/XRMServices/2011/Organization.svc", port));
            var host = new ServiceHost(new OrganizationService(XElement.Load(dataFile)), address);
            host.AddServiceEndpoint(typeof(IOrganizationService), new BasicHttpBinding(), "");
            host.Open();
            return host;
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class OrganizationService : IOrganizationService
    {
        private readonly XElement _data;

        public OrganizationService(XElement data)
        {
            _data = data;
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            // Only RetrieveEntity and RetrieveMultiple are answered here; any other request throws
            // NotSupportedException, where the real organization service handles many more
            // messages.
            switch (request.RequestName)
            {
                case "RetrieveEntity":
                    return RetrieveEntity((string)request["LogicalName"]);
                case "RetrieveMultiple":
                    return RetrieveMultiple((QueryExpression)request["Query"]);
                default:
                    throw new NotSupportedException(request.RequestName);
            }
        }

        private OrganizationResponse RetrieveEntity(string logicalName)
        {
            var entity = _data.Elements("Entity").FirstOrDefault(x => (string)x.Attribute("LogicalName") == logicalName);
            if (entity == null)
            {
                var message = "Could not find entity " + logicalName + ".";
                throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, message);
            }

            // Only LogicalName and ObjectTypeCode are set, and the request's EntityFilters are
            // ignored, unlike the real service, which returns the requested metadata.
            var metadata = new EntityMetadata { LogicalName = logicalName };
            // The SDK's ObjectTypeCode setter is internal.
            typeof(EntityMetadata).GetProperty("ObjectTypeCode").SetValue(metadata, (int?)(int)entity.Attribute("ObjectTypeCode"));

            var response = new RetrieveEntityResponse();
            response.Results["EntityMetadata"] = metadata;
            return response;
        }

        private OrganizationResponse RetrieveMultiple(QueryExpression query)
        {
            if (query.EntityName != "systemform")
                throw new NotSupportedException(query.EntityName);

            var forms = from entity in _data.Elements("Entity")
                        from form in entity.Elements("Form")
                        select new Dictionary<string, string>
                        {
                            { "name", (string)form.Attribute("Name") },
                            { "type", (string)form.Attribute("Type") },
                            { "objecttypecode", (string)entity.Attribute("ObjectTypeCode") },
                            { "formxml", form.Elements().First().ToString(SaveOptions.DisableFormatting) },
                        };

            var result = new EntityCollection { EntityName = "systemform" };
            // Top-level conditions are all required to hold, so the filter's operator and any
            // nested filters are ignored, unlike the real service.
            foreach (var form in forms.Where(x => query.Criteria.Conditions.All(c => Holds(c, x))))
            {
                var record = new Entity("systemform");
                foreach (var column in form.Where(x => query.ColumnSet.AllColumns || query.ColumnSet.Columns.Contains(x.Key)))
                    record[column.Key] = column.Value;
                result.Entities.Add(record);
            }

            var response = new RetrieveMultipleResponse();
            response.Results["EntityCollection"] = result;
            return response;
        }

        private static bool Holds(ConditionExpression condition, IDictionary<string, string> form)
        {
            // Only Equal is accepted, where the real service supports many condition operators.
            if (condition.Operator != ConditionOperator.Equal)
                throw new NotSupportedException(condition.Operator.ToString());

            string value;
            return form.TryGetValue(condition.AttributeName, out value)
                && string.Equals(value, Convert.ToString(condition.Values[0], CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        public Guid Create(Entity entity) { throw new NotSupportedException(); }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { throw new NotSupportedException(); }

        public void Update(Entity entity) { throw new NotSupportedException(); }

        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }

        public EntityCollection RetrieveMultiple(QueryBase query) { throw new NotSupportedException(); }
    }
}
