/*
 * Deletes models through SFBasicApi.Client, passing the configured planned-outage features with
 * each call. A delete first looks the model up and calls the API delete only when the lookup
 * returns one. The result reports the delete outcome together with the model as it was before
 * deletion.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Engage.Core.Data.Shared
{
    /// <summary>
    /// Deletes via the Service Fabric Api.
    /// </summary>
    /// <typeparam name="TModel"></typeparam>
    public class SFApiDeleter<TModel> : IDataDeleter<TModel>
        where TModel : IGloballyUnique
    {
        #region Constructors

        public SFApiDeleter()
            : this(new List<PlannedOutageFeature>())
        {
        }
        public SFApiDeleter(List<PlannedOutageFeature> outageFeaturesToCheck)
        {
            // A null list is replaced with an empty one, so the API calls never receive null from
            // here.
            this.OutageFeaturesToCheck = outageFeaturesToCheck ?? new List<PlannedOutageFeature>();
        }

        #endregion

        /// <summary>
        /// Features to check for an outage.
        /// </summary>
        public List<PlannedOutageFeature> OutageFeaturesToCheck { get; set; } = new List<PlannedOutageFeature>();

        #region IDataDeleter

        public async Task<OperationResult<TModel>> DeleteAsync(Guid id)
        {
            // The lookup both supplies the model returned in the result and decides whether a
            // delete call is made at all.
            var oldModel = await SFBasicApi.Client.GetAsync<TModel>(id, this.OutageFeaturesToCheck);
            var isSuccess = true;
            // If nothing is found, the result is success with a null Model, and no delete request
            // is sent.
            if (oldModel != null)
            {
                isSuccess = await SFBasicApi.Client.DeleteAsync<TModel>(id, this.OutageFeaturesToCheck);
            }
            return new OperationResult<TModel>
            {
                IsSuccess = isSuccess,
                Model = oldModel
            };
        }
        public async Task<OperationResult<TModel>> DeleteAsync(TModel model)
        {
            // A null model is treated as already deleted. It returns success without contacting
            // the API.
            return model != null ? await this.DeleteAsync(model.Id) : new OperationResult<TModel> { IsSuccess = true, Model = model};
        }

        #endregion
    }
}
