/*
 * Declares the types of a storage system: a build step that numbers objects, a store addressed by
 * object, attribute and value integers, and an abstract set of variable operations that each take
 * and return integers.
 */
namespace 数据库
{
    #region 语言解释存储系统
    internal class 构建过程
    {
        int Max对象号;
        int 创建对象()
        {
            // Pre-increment, so numbering starts at 1 and 0 never names an object.
            return ++Max对象号;
        }
        int 添加属性(int 对象号, string 属性名称)
        {
            return 0;
        }
        void 设置属性值(int 对象号, int 属性号, int 值号)
        {

        }

        void 创建类()
        {

        }

        void 重命名属性()
        {

        }
    }

    class 存储过程
    {
        void Put(int 对象, int 属性, int 值)
        {

        }
        int Get(int 对象, int 属性, int 值版本)
        {
            return 0;
        }

        enum 类型 { Put, 删除对象, 删除属性 }
        class 记录
        {
            int 对象, 属性, 值;
        }

        class 值
        {
            int 变量号, 版本号;
        }
    }
    #endregion


    #region 变量构建过程 类
    internal abstract class 变量构建过程
    {
        public abstract int 创建变量();
        public abstract int 删除变量(int 变量);
        public abstract int 设置值(int 值);
        public abstract int 重命名(int 名称);
        public abstract int 属于集合(int 集合);
        public abstract int 移除属于集合(int 集合);
    }
    #endregion
}
