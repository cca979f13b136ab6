using System;
using System.Data;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 店铺调出的扩展数据方法
    /// </summary>
    public class ShopToutExtendObject
    {
        /// <summary>
        /// 通过店铺调出ID查询需要打印的数据
        /// </summary>
        /// <param name="dsPrintData">传入的数据集</param>
        /// <param name="shopToutID">店铺调出ID</param>
        public virtual void SelectPrintByIDExtend(DataSet dsPrintData, String shopToutID)
        {
        }

        /// <summary>
        /// 通过店铺调出ID查询需要打印的数据(横竖版打印功能按钮)
        /// </summary>
        /// <param name="dsPrintData">传入的数据集</param>
        /// <param name="shopToutID">店铺调出ID</param>
        public virtual void SelectPrintSizeVerticalByIDExtend(DataSet dsPrintData, String shopToutID)
        {
        }
    }
}
