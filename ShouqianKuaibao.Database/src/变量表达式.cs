/*
 * Holds either a value fixed at construction or a 构造方法 delegate with its 包 argument. 加 uses the
 * delegate form: it packs two ints into a 包 and sums them inside a lambda.
 */
namespace 数据库
{
    public delegate object 构造方法(包 包);

    public class 变量表达式
    {
        class Get方法
        {
            string 模块名称;
            string 方法名称;
        }
        enum 加法参数
        {
            被加数,
            加数,
        }


        构造方法 构造函数 = null;
        包 包 = null;

        object 无需计算 = null;

        public 变量表达式(object 值)
        {
            this.无需计算 = 值;
        }

        public 变量表达式(构造方法 类型,包 包)
        {
            this.构造函数 = 类型;
            this.包 = 包;
        }
        /// <summary>
        /// With no delegate it returns the stored value; otherwise it runs the delegate on every
        /// call, so results are never cached.
        /// </summary>
        public object Get()
        {
            if (构造函数 == null)
            {
                return this.无需计算;
            }
            else
            {
                return this.构造函数(this.包);
            }
        }

        public static int 加(int 被加数,int 加数)
        {
            包 变量包 = new 包();
            变量包.Set(0, 被加数);
            变量包.Set(1, 加数);


            // For 加(2, 3) the lambda reads keys 0 and 1 as ints and returns 5.
            变量表达式 变量表达式 = new 变量表达式((包 包)=> { return (int)包.Get(0) + (int)包.Get(1); }, 变量包);
            return (int)变量表达式.Get();


        }

    }
}
