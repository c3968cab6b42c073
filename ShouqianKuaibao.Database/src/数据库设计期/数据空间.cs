
/*
 * Holds three private methods that ignore their arguments and return 0.
 */
namespace 数据库.数据库设计期
{
    class 数据空间
    {
        private int 创建对象(int 类型)
        {
            return 0;
        }

        private int 创建类型()
        {
            return 0;
        }

        private int 添加字段(int 类型, int name)
        {
            
            return 0;
        } 
    }
}
