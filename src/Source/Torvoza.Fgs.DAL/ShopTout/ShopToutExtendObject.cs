using System;
using System.Data;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 商品陈列的扩展数据方法
    /// </summary>
    public class ShopToutExtendObject
    {
        /// <summary>
        /// 通过商品陈列ID查询需要打印的数据
        /// </summary>
        /// <param name="dsPrintData">传入的数据集</param>
        /// <param name="shopToutID">商品陈列ID</param>
        public virtual void SelectPrintByIDExtend(DataSet dsPrintData, String shopToutID)
        {
        }

        /// <summary>
        /// 通过商品陈列ID查询需要打印的数据(横竖版打印功能按钮)
        /// </summary>
        /// <param name="dsPrintData">传入的数据集</param>
        /// <param name="shopToutID">商品陈列ID</param>
        public virtual void SelectPrintSizeVerticalByIDExtend(DataSet dsPrintData, String shopToutID)
        {
        }
    }
}
