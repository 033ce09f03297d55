/*
 * Declares four empty navigator page models and CustomHomePageModel, all derived from
 * Xamvvm.BasePageModel with no members of their own.
 */
using Xamvvm;

namespace LORRERA
{
    public class StartPageModelNavigator : Xamvvm.BasePageModel
    {
    }

    public class DistributePageModelNavigator : Xamvvm.BasePageModel
    {
    }

    public class IssuesPageModelNavigator : Xamvvm.BasePageModel
    {
    }

    public class PeoplePageModelNavigator : Xamvvm.BasePageModel
    {
    }

    /// <summary>
    /// This is the only type here marked with Xamvvm's DisableCache attribute.
    /// </summary>
    [DisableCache]
    public class CustomHomePageModel : Xamvvm.BasePageModel { }
}
