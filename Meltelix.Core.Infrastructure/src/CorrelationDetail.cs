/*
 * Carries the identifiers that tie one operation's work together across calls. It can be cloned
 * with an optional session override, and it flattens itself into a key-value dictionary for
 * structured logging.
 */
using System;
using System.Collections.Generic;

namespace Meltelix.Core.Infrastructure
{
    public class CorrelationDetail
    {
        public CorrelationDetail()
        {
            
        }
        /// <summary>
        /// SessionId is copied from copyFrom.SessionId. Only a non-blank
        /// sessionId argument replaces it. A null copyFrom throws NullReferenceException.
        /// </summary>
        public CorrelationDetail(CorrelationDetail copyFrom, string sessionId = null)
        {
            // All nine properties are copied, so a new property has to be added here too or clones
            // will lose it.
            CorrelationId = copyFrom.CorrelationId;
            StepId = copyFrom.StepId;
            SessionId = copyFrom.SessionId;
            SagaId = copyFrom.SagaId;
            RequestedBy = copyFrom.RequestedBy;
            RequestorTenantId = copyFrom.RequestorTenantId;
            ProductId = copyFrom.ProductId;
            TenantId = copyFrom.TenantId;
            CurrentDbType = copyFrom.CurrentDbType;
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                SessionId = sessionId;
            }
        }

        public Guid CorrelationId { get; set; }
        public Guid StepId { get; set; }
        public string SessionId { get; set; }
        public Guid? SagaId { get; set; }
        public Guid? RequestedBy { get; set; }
        public Guid? RequestorTenantId { get; set; }
        public Guid TenantId { get; set; }
        public int ProductId { get; set; }
        /// <summary>
        /// -1 is the value when CurrentDbType is never set, and the copy constructor carries it
        /// over unchanged.
        /// </summary>
        public int CurrentDbType { get; set; } = -1;
        public Dictionary<string, object> ToLoggerData()
        {
            // Some keys differ from property names: ProductId is logged as Product and RequestedBy
            // as UserId, and unset nullable Guids are stored as null.
            return new Dictionary<string, object>
            {
                {"CorrelationId",CorrelationId},
                {"SagaId",SagaId},
                {"StepId",StepId},
                {"SessionId",SessionId},
                {"TenantId",TenantId},
                {"Product",ProductId},
                {"RequestorTenantId", RequestorTenantId},
                {"UserId", RequestedBy},
                {"CurrentDbType", CurrentDbType }
            };
        }
    }
}
