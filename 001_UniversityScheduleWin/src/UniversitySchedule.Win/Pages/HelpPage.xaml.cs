/*
 * Holds a fixed list of help questions and answers and shows them on a page as collapsible items
 * that can be filtered with a search box. The first load builds the list unfiltered, and every
 * change to the search text rebuilds it from scratch. An entry is kept if its question or any
 * answer line contains the trimmed query, ignoring case. The question header highlights the first
 * match, and when a search leaves three or fewer entries they all open at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace UniversitySchedule.Win.Pages;

/// <summary>
/// Title is the question shown in the header; each string in Lines becomes its own wrapped
/// paragraph in the answer body.
/// </summary>
public sealed record FaqEntry(string Title, string[] Lines);

/// <summary>
/// The array order is the display order, since Rebuild walks All from start to end and appends each
/// kept entry.
/// </summary>
public static class HelpFaq
{
    // 常见问题清单
    public static readonly FaqEntry[] All =
    {
        new("在哪里可以更改顶栏的大学名称？",
            new[] { "在引导界面如果使用教务导入的时候会自动写上学校，如果您有修改的需求，可以在主页点击我的-课程管理-学期，这样就可以修改学校名称，当然也可以同步修改周数、学期开始日期。" }),
        new("为什么我的学期不能设置到 52 周以上？",
            new[] { "一般来说，大学里的学期都是一年两学期，当然为了某些特殊的学校，我们允许一个学期一年制，一年大概在 52 周左右，所以学期最多只能设置 52 周。" }),
        new("为什么课表的课与实际的课差了几天",
            new[] { "也许是学期开始时间设置错了，软件规定学期开始日期是周一，如果你发现课表时间与教务相差几天，您可以重新调整学期开始日期以校准时间。" }),
        new("在哪里可以修改时间表？",
            new[] { "您可以在首页点击我的-课程管理-时间表，然后您就可以在时间表页面里更改时间表的具体内容，点击加号可以添加时间表。" }),
        new("为什么时间表里的卡片不能拖动？",
            new[] { "我们在设计软件的时候就已经让卡片自动按照时间先后排序，一般情况下自动排序足以满足普通人的需求，如果你想调节顺序，您可以调节时间表的时间，这样就会排序到对应的位置。" }),
        new("怎么添加课程？",
            new[] {
                "您可以在首页点击我的-课程管理-课程安排，点击加号即可添加课程，然后点击卡片可以进入课程子页面，在这里你可以详细调节课程的具体时间。",
                "在课程子页面，您仍然可以通过点击加号添加课程。",
                "在课程安排页及其子页面，其卡片是可以调整顺序的，长按并拖动即可调整顺序，方便管理。"
            }),
        new("课程表的颜色太丑了，能换吗？",
            new[] { "当然可以！您可以进入课程安排页，点击编辑按钮即可自定义该门课程的颜色，该颜色会对该门课程的所有时间都有效。" }),
        new("我的老师有事调课了，软件可以调课吗？",
            new[] { "当然可以！首页点击我的-课程管理-调课，点右上角「添加调课」即可。调课后如果不填教室会沿用原教室，课表上这张卡片右上角会有一个「调」字角标。" }),
        new("节假日有调休，调休会调课，但是我记不住调课时用哪天的课表，怎么办？",
            new[] {
                "您可以在首页点击我的-课程管理-节假日，点右上角「添加节假日」。对于有调课的节假日，在弹窗里点「添加补课日」填上补课日和被补的那一天，可以加多组，应对国庆这种超长假期。",
                "添加节假日后星期栏会用红色显示，以标记当天是节假日，并且该时间的课表会消失；补课日星期栏会用橙色表示，并把被补课日的课程搬过来，方便您查看当日的课程安排。"
            }),
        new("我的教务处账号密码换了，可以修改吗？",
            new[] {
                "当然可以！首页点击我的-课程管理-教务导入，然后您可以在教务处账号卡片里更新您的账号密码，为了方便下次更新教务信息，建议您开启记住密码开关，密码只会在登录教务的时候使用，不会上传到除教务以外的其它地方。",
                "为防止密码泄密，当退出该页面后，再次回来密码不可见，但密码仍然保存，您仍然可以点击“登录并抓取课表”同步教务信息，除非您自己重新输入密码并点击“登录并抓取课表”按钮。"
            }),
        new("我希望每次启动软件时更新教务，可以吗？",
            new[] { "当然可以！首页点击我的-课程管理-教务导入，在下面找到自动刷新卡片，您可以选择每次启动软件时刷新，当然您也可以关闭或者选择每天固定时间刷新。" }),
        new("我找不到我的学校，该怎么同步我们学校的教务信息？",
            new[] {
                "在教务导入页面最底下找到适配文件卡片，点击导入适配文件，导入后即可从教务导入您的课表信息。",
                "建议您可以使用 AI 帮助您制作适配文件，我们的适配文件格式是 .json。",
                "如果您的适配文件能正确获取教务信息，建议您将该文件发送给我们，方便我们把适配文件放入下个版本的软件当中，这样您和您学校里的其它同学就无需再借助 AI 制作适配文件即可从教务导入信息。",
                "您可以使用邮箱向我们发送文件，邮箱地址是：feedback@mail.example，感谢您的支持。"
            }),
        new("软件有深色模式吗？怎么调节？",
            new[] { "当然有！首页点击我的-外观，在深色模式卡片即可调节，当打开跟随系统时是不会有启用深色模式的选项，只有你关闭跟随系统才会有启用深色模式这个选项。", "快捷方法：侧栏底部的「深色模式」一行点按循环切换（跟随系统 → 浅色 → 深色）。" }),
        new("深色模式下容器里并不是纯黑的，我不喜欢，可以改成纯黑的吗？",
            new[] { "当然可以！首页点击我的-外观，在深色模式卡片找到纯黑模式开关，打开即可让容器变成纯黑的，但该效果仅限深色模式下有效，浅色模式下即便打开容器也不是黑色的。" }),
        new("我不喜欢顶栏和底栏的模糊效果，或者因为模糊效果导致软件滑动卡顿，我可以关闭吗？",
            new[] { "当然可以！首页点击我的-外观，找到模糊效果卡片，关闭高斯模糊开关即可关闭该效果。" }),
        new("我想有点个性，可以自定义我的课表软件吗？",
            new[] { "课表的主题色跟随 Windows 系统设置。打开 Windows「设置 → 个性化 → 颜色」，修改「强调色」即可，应用会自动跟随系统强调色；外观页里还可以切换深浅色和透明效果。" }),
        new("我需要备份我的数据，软件可以备份吗？",
            new[] {
                "当然可以！主页点击我的-设置，在数据这个卡片里您可以导入和导出数据，甚至可以删除所有数据。",
                "导出的 .md 文件与手机端格式一致，手机导出的文件可以直接在电脑导入，反之亦然。",
                "「导出配置文件」生成 .uscb.json，含课表、节假日、调课和全部设置；在其它端的设置页或首次引导里导入即可一键恢复。备份含学号、不含密码，请勿上传到公开位置。"
            }),
        new("数据存在哪里？换电脑怎么迁移？",
            new[] { "Windows 版的数据保存在 C:\\Users\\<用户名>\\.UniversitySchedule\\ 下：data.json 是全部数据，avatar.png 是头像。", "换电脑时把整个文件夹复制过去即可；删除 data.json 会恢复出厂状态（下次启动重新走一遍引导）。" }),
        new("每次刷新太麻烦了，有快一点的方法吗？",
            new[] { "手机端可以在课程表和考试页下拉刷新；Windows 版对应的是右侧内容区的刷新入口。" }),
        new("我滑到了其它周次，我想快速返回本周的课表，可以吗？",
            new[] { "当然可以！顶部有「本周」按钮，点一下立刻回到系统时间所在的那一周；左右两侧的箭头用来逐周切换。" }),
    };
}

public sealed partial class HelpPage : Page, ICrumbProvider
{
    public HelpPage() => InitializeComponent();

    /// <summary>
    /// Returns the two path segments this page reports for its breadcrumb, parent first.
    /// </summary>
    public IReadOnlyList<string> Crumbs() => new[] { "我的", "帮助" };

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once for a page. If the list already has children, from an
        // earlier load or a search, they are left as they are.
        if (FaqList.Children.Count == 0) Rebuild("");
    }

    /// <summary>
    /// The raw text is passed on, and Rebuild does the trimming, so a query of only spaces acts
    /// like an empty one and shows every entry.
    /// </summary>
    private void OnSearchChanged(object sender, TextChangedEventArgs e) => Rebuild(SearchBox.Text ?? "");

    private void Rebuild(string query)
    {
        var q = query.Trim();
        // The whole list is cleared and rebuilt each time. Without this, matches would pile up on
        // top of the previous results.
        FaqList.Children.Clear();
        int matched = 0;
        foreach (var entry in HelpFaq.All)
        {
            // With an empty query, Matches returns true, so every entry is kept.
            if (!Matches(entry, q)) continue;
            matched++;
            FaqList.Children.Add(BuildEntry(entry, q));
        }
        // The hint shows only when nothing matched, including a query that matches no title or
        // answer line.
        EmptyHint.Visibility = matched == 0 ? Visibility.Visible : Visibility.Collapsed;
        // 搜索结果较少时自动展开，减少点击
        if (q.Length > 0 && FaqList.Children.Count <= 3)
            foreach (var child in FaqList.Children)
                if (child is Expander ex) ex.IsExpanded = true;
    }

    private static bool Matches(FaqEntry entry, string query)
    {
        if (query.Length == 0) return true;
        // The body lines are searched too, so an entry can match while its title has no hit; its
        // header then stays plain.
        return entry.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
               || entry.Lines.Any(l => l.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>折叠式一问一答：标题行为问题（命中搜索词高亮），展开后为解答。</summary>
    private static Expander BuildEntry(FaqEntry entry, string query)
    {
        var body = new StackPanel { Spacing = 8, Padding = new Thickness(2, 0, 2, 4) };
        foreach (var line in entry.Lines)
            body.Children.Add(new TextBlock
            {
                Text = line, TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 21,
                Foreground = (Brush)Application.Current.Resources["TextBodyBrush"],
            });
        // Starts collapsed; Rebuild opens it afterwards if the filtered result is small.
        return new Expander
        {
            Header = BuildHeader(entry.Title, query),
            Content = body,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsExpanded = false, // 搜索结果较少时由 Rebuild 展开
        };
    }

    /// <summary>标题里把命中的搜索词染成强调色。</summary>
    private static TextBlock BuildHeader(string title, string query)
    {
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        // Only the first case-insensitive hit in the title is coloured. Later repeats of the query
        // in the same title stay plain.
        int hit = query.Length == 0 ? -1 : title.IndexOf(query, StringComparison.OrdinalIgnoreCase);
        // No hit, or no query, gives a single plain Text and no inline runs.
        if (hit < 0) { tb.Text = title; return tb; }
        // The title is split into three runs around the hit. For example, title "怎么添加课程？" with
        // query "课程" gives hit 4 and the runs "怎么添加", "课程" and "？".
        tb.Inlines.Add(new Run { Text = title[..hit] });
        tb.Inlines.Add(new Run
        {
            Text = title.Substring(hit, query.Length),
            Foreground = (Brush)Application.Current.Resources["AccentBrush"],
            FontWeight = FontWeights.SemiBold,
        });
        // Everything after the hit, which may be empty when the query ends the title.
        tb.Inlines.Add(new Run { Text = title[(hit + query.Length)..] });
        return tb;
    }
}
