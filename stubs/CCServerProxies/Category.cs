// Stand-in for the Content Center server proxies' category types (CCServerProxies.Content).
using System;

namespace CCServerProxies.Content
{
  public class Category
  {
    public CategoryParameter[] CategoryParameter;
  }

  public class CategoryParameter
  {
    public Guid InternalName;
  }
}
