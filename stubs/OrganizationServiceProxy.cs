// Stand-in for the CRM SDK's Microsoft.Xrm.Sdk.Client.OrganizationServiceProxy, compiled into the
// program only for builds off Windows: the SDK's own class fetches the service's metadata in its
// constructor, which fails under Mono. This one opens a plain WCF channel with the SDK's
// IOrganizationService contract on BasicHttpBinding and forwards each member to it.
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Sdk.Client
{
    public class OrganizationServiceProxy : IOrganizationService
    {
        private readonly IOrganizationService _channel;

        public OrganizationServiceProxy(Uri uri, Uri homeRealmUri, ClientCredentials clientCredentials, ClientCredentials deviceCredentials)
        {
            var factory = new ChannelFactory<IOrganizationService>(new BasicHttpBinding(), new EndpointAddress(uri));
            factory.Endpoint.Behaviors.Remove<ClientCredentials>();
            factory.Endpoint.Behaviors.Add(clientCredentials);
            _channel = factory.CreateChannel();
        }

        public Guid Create(Entity entity) { return _channel.Create(entity); }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { return _channel.Retrieve(entityName, id, columnSet); }

        public void Update(Entity entity) { _channel.Update(entity); }

        public void Delete(string entityName, Guid id) { _channel.Delete(entityName, id); }

        public OrganizationResponse Execute(OrganizationRequest request) { return _channel.Execute(request); }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { _channel.Associate(entityName, entityId, relationship, relatedEntities); }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { _channel.Disassociate(entityName, entityId, relationship, relatedEntities); }

        public EntityCollection RetrieveMultiple(QueryBase query) { return _channel.RetrieveMultiple(query); }
    }
}
