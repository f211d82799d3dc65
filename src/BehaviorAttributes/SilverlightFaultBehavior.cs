/*
 * When the host opens, WCF calls ApplyDispatchBehavior after the channel dispatchers are built,
 * and each endpoint dispatcher gets a new inspector of its own. That inspector's BeforeSendReply
 * then sees every reply of its endpoint and changes only faults. AddBindingParameters and Validate
 * do nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace TwinCAT.Ads.Wcf.BehaviorAttributes
{
    /// <summary>
    /// Browser-hosted (Silverlight) clients cannot read a fault that comes with HTTP status 500: this service
    /// behavior adds to every endpoint an inspector that marks each fault reply with HTTP status 200 (OK).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SilverlightFaultBehavior : Attribute, IServiceBehavior
    {
        void IServiceBehavior.AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                {
                    endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new SilverlightFaultMessageInspector());
                }
            }
        }

        void IServiceBehavior.Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        private sealed class SilverlightFaultMessageInspector : IDispatchMessageInspector
        {
            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                // No correlation state is needed, so BeforeSendReply receives null.
                return null;
            }

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
                // A one-way operation produces no reply, so reply can be null here.
                if (reply != null && reply.IsFault)
                {
                    HttpResponseMessageProperty property = new HttpResponseMessageProperty();
                    property.StatusCode = HttpStatusCode.OK;
                    // The new property replaces any HTTP response property already on the reply,
                    // so headers set on it earlier are lost. Transports other than HTTP, such as
                    // the netTcp endpoint, do not read it.
                    reply.Properties[HttpResponseMessageProperty.Name] = property;
                }
            }
        }
    }
}
