using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace App.Invoices;

/// <summary>
/// 助记密码：含义隔绝的词汇对照表，类比 BIP39。
/// 一组 12 个两字词汇，前 11 个随机选取，末位词由前 11 位经 SHA-256 派生作为校验，
/// 由 <see cref="TryParseMnemonic"/> 校验。
/// </summary>
public static class MnemonicWords
{
    /// <summary>助记词条的数量（词数）。</summary>
    public const int WordCount = 12;

    /// <summary>由独立熵生成、决定内容的词条数量。</summary>
    public const int PayloadWordCount = 11;

    private static readonly char[] Separators =
        { ' ', '\t', '\r', '\n', '\u3000', ',', '，', '、', ';', '；', '/', '|', '-', '_', '.', '·' };

    // 对照表上限为 2^8（每词 1 字节），故必须是恰好 256 个彼此不重复、含义隔绝的词汇。
    // 每个词均为两个汉字。
    /// <summary>
    /// A random byte and the first hash byte both index this table directly, and a word's position
    /// is its checksum value, so reordering or replacing words makes existing phrases fail their
    /// check.
    /// </summary>
    private static readonly string[] Vocabulary =
    {
        // 自然与地理（40）
        "青松","河流","山峦","海洋","星辰","月光","晨曦","晚霞","白云","骤雨",
        "微风","雷电","冰雪","春分","夏至","秋收","冬至","竹林","梅香","兰草",
        "菊花","荷塘","松果","枫叶","芦苇","藤蔓","苔痕","石阶","沙丘","悬崖",
        "峡谷","瀑布","山泉","溪流","湖泊","沼泽","岛屿","礁石","沙滩","港湾",
        "灯塔","渔船","帆影","船桨","铁锚","罗盘","地图","门票","信箱","邮戳",
        "信封","信纸","钢笔","墨水","印章","账簿","算盘","尺子","圆规","天平",
        "砝码","齿轮","弹簧","螺丝","扳手","锤子",
        "钉子","木板","砖块","瓦片","水泥","钢筋","铁轨","车轮","方向","隧道",
        "桥梁","码头","站台","车票","行李","背包","帐篷","睡袋","水壶","火柴",
        "蜡烛","灯罩","台灯","灯泡","插座","电线","开关","电扇","冰箱","炉灶",
        "铁锅","瓷碗","木筷","汤勺","茶杯","水盆","毛巾","香皂","牙刷","镜子",
        "梳子","剪刀","针线","纽扣","布匹","丝绸","棉衣","毛毯","枕头","床单",
        "衣柜","抽屉","门环","钥匙","门铃","阳台","楼梯","走廊","庭院","围墙",
        "屋檐","烟囱","书桌","椅子","书架","笔筒","日历","挂钟","相框","花瓶",
        "盆栽","鱼缸","鸟笼","风铃","地毯","窗帘","屏风","茶几","苹果","香蕉",
        "橘子","葡萄","西瓜","草莓","樱桃","柠檬","桃子","梨子","枣子","核桃",
        "杏仁","花生","芝麻","稻谷","小麦","玉米","高粱","大豆","土豆","红薯",
        "萝卜","白菜","菠菜","芹菜","番茄","黄瓜","南瓜","茄子","辣椒","洋葱",
        "生姜","大蒜","香菇","木耳","海带","蜂蜜","食盐","白糖","酱油","米醋",
        "香油","面粉","挂面","馒头","包子","饺子","汤圆","米粥","豆浆","豆腐",
        "鸡蛋","牛奶","茶叶","咖啡",
        // 动物（24）
        "老虎","大象","骆驼","麋鹿","狐狸","松鼠","兔子","熊猫","海豚","鲸鱼",
        "企鹅","燕子","喜鹊","夜鹰","蝴蝶","蜜蜂","蚂蚁","蜻蜓","青蛙","乌龟",
        "螃蟹","鲨鱼","章鱼","海星",
        "跑步","跳跃","游泳","骑行","攀登","划船","投掷","捕捉","书写","描摹",
        "雕刻","编织","缝补","打磨","擦拭","晾晒","储藏","排列","折叠","展开",
        "旋转","平衡","出发","抵达","守望","寻找","发现","交换","收藏","分享",
        "记录","回顾"
    };

    /// <summary>生成 12 个含义隔绝词汇组成的助记密码。</summary>
    public static string GenerateMnemonic()
    {
        var random = new byte[PayloadWordCount];
        RandomNumberGenerator.Fill(random);
        var words = new string[WordCount];
        for (var i = 0; i < PayloadWordCount; i++)
        {
            words[i] = Vocabulary[random[i]];
        }

        // The 12th word is the entry at the first SHA-256 byte of the first 11 words, so a phrase
        // parses only when its last word sits at exactly that index.
        words[PayloadWordCount] = Vocabulary[Checksum(words)];
        // Single-space joining matches the normalized form TryParseMnemonic returns, so the phrase
        // shown at creation derives the same key as one typed back later.
        return string.Join(' ', words);
    }

    /// <summary>判断输入是否为合法助记密码；合法时 <paramref name="normalized"/> 为规范化（单个空格分隔）的结果。</summary>
    public static bool TryParseMnemonic(string? input, out string normalized, out MnemonicError rejection)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            // Null, empty or all-whitespace input is Empty; on every failure the out string
            // stays empty.
            rejection = MnemonicError.Empty;
            return false;
        }

        // 兼容以空白字符或中英文标点分隔的写法。
        var words = input.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Only a single 24-character token is cut into pairs, e.g. 青松河流… becomes 青松, 河流, …; any
        // other lone token fails the count check as WrongWordCount.
        if (words.Count == 1 && words[0].Length == WordCount * 2)
        {
            // 兼容无分隔的“词汇连续书写”写法：按两字符切分。
            var joined = words[0];
            words = new List<string>();
            for (var i = 0; i < joined.Length; i += 2)
            {
                words.Add(joined.Substring(i, 2));
            }
        }
        if (words.Count != WordCount)
        {
            rejection = MnemonicError.WrongWordCount;
            return false;
        }

        foreach (var word in words)
        {
            // Membership is ordinal; an unknown word is UnknownWord before any hash is computed.
            if (!Vocabulary.Contains(word))
            {
                rejection = MnemonicError.UnknownWord;
                return false;
            }
        }

        // 末位词必须等于由前 11 位派生的校验词。
        if (Checksum(words[WordCount - 1]) != Checksum(words))
        {
            rejection = MnemonicError.ChecksumMismatch;
            return false;
        }

        normalized = string.Join(' ', words);
        rejection = MnemonicError.None;
        return true;
    }

    /// <summary>按每组 <paramref name="groupSize"/> 个词拆分，供界面分段等宽展示。</summary>
    public static IReadOnlyList<string> ChunkPhrase(string phrase, int groupSize = 4)
    {
        // With the default size, 12 words give three groups of four; a short last group takes the
        // rest, e.g. 10 words give 4, 4 and 2.
        var words = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var groups = new List<string>();
        for (var i = 0; i < words.Length; i += groupSize)
        {
            groups.Add(string.Join(' ', words.Skip(i).Take(groupSize)));
        }

        return groups;
    }

    private static int Checksum(IReadOnlyList<string> words)
    {
        // Only the first 11 words are hashed, joined by U+0001, which no word contains, so the
        // checksum word never affects its own expected value.
        var payload = string.Join('\u0001', words.Take(PayloadWordCount));
        return SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload))[0];
    }

    private static int Checksum(string word)
    {
        // Returns the table index, or -1 when absent; -1 can never equal a hash byte (0 to 255).
        for (var i = 0; i < Vocabulary.Length; i++)
        {
            if (string.Equals(Vocabulary[i], word, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }
}
