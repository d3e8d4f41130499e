// Stand-in for nopCommerce, the host program (not on NuGet): base records of the admin models and the grid helper.
using Nop.Core;

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }

    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    /// <summary>
    /// The paging a data grid posts: <see cref="Draw"/> (echoed back), <see cref="Start"/> (first row) and <see cref="Length"/> (rows per page).
    /// </summary>
    public record BaseSearchModel : BaseNopModel
    {
        private const int DefaultGridPageSize = 15;

        public string Draw { get; set; }

        public int Start { get; set; }

        public int Length { get; set; }

        /// <summary>
        /// The page asked for, starting at 1.
        /// </summary>
        public int Page => Start / PageSize + 1;

        public int PageSize => Length > 0 ? Length : DefaultGridPageSize;

        /// <summary>
        /// Starts the grid at its first page with the default page size.
        /// </summary>
        public void SetGridPageSize()
        {
            Start = 0;
            Length = DefaultGridPageSize;
        }
    }

    /// <summary>
    /// One page of grid rows, in the shape a data grid reads.
    /// </summary>
    public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }

        public string Draw { get; set; }

        public int RecordsTotal { get; set; }

        public int RecordsFiltered { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class ModelExtensions
    {
        /// <summary>
        /// Fills the list model with the rows made by <paramref name="dataFillFunction"/> and the paging of <paramref name="objectList"/>.
        /// </summary>
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel>
            where TModel : BaseNopModel
        {
            ArgumentNullException.ThrowIfNull(listModel);

            var data = new List<TModel>();
            await foreach (var model in dataFillFunction())
                data.Add(model);

            listModel.Data = data;
            listModel.Draw = searchModel?.Draw;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;

            return listModel;
        }
    }
}
