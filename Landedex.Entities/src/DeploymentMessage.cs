/*
 * Stores one log entry for a deployment, with its category, message text, details and creation
 * time. A deployment reaches its entries through its Messages collection.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class DeploymentMessage
    {
        public int DeploymentMessageId { get; set; }

        #region Deployment

        [ForeignKey("Deployment")]
        public int DeploymentId { get; set; }
        public virtual Deployment Deployment { get; set; }

        #endregion

        public string Category { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        
        public DateTimeOffset Created { get; set; }
    }
}
