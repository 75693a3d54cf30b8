using MELTETIX.WGT.Models.SelfDefineModel.MetrologyRecipeModel;

namespace MELTETIX.WGT.Models.DBModel.RecipeDB
{
    /// <summary>
    /// A stored metrology recipe; the calculation reads its recipe tree.
    /// </summary>
    public class R_MetrologyRecipe
    {
        public MetrologyRecipeData metrologyRecipeData { get; set; }
    }
}
