/*
 * Runs paged content searches against Modrinth or CurseForge for a version's mods, shader packs or
 * resource packs, renders each hit as a row, and starts downloads from a row's button.
 * LoadMoreMods searches on a background task and marshals results back through the Dispatcher.
 * `_loadToken` and `_generation` let it drop late responses, and ReloadMods resets paging before
 * calling it. Each row's download button is drawn by ApplyDownloadButton from `_itemDownloads` and
 * ContentRecordStore. DownloadItem registers an ItemDownloadState, enqueues the planned files on
 * the shared queue and hands off to ReconcileDownload. ResolveCompatiblePairAsync separately finds
 * a pair of Modrinth files for two projects that fit one game version.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using Fuse.Core.Sources;
using Fuse.Core.Installer;
using Fuse.Core.Download;
using Fuse.App.Controls;

namespace Fuse.App.Panels
{
    public partial class VersionDetailPanel : UserControl
    {
        /// <summary>
        /// For each file of project A, looks for a required dependency whose file name contains
        /// slugB and returns it only if IsJarCompatibleWithMcAsync accepts it. Without such a pin,
        /// it falls back to the first of B's files that SupportsGameVersion accepts. The result is
        /// null when no carrier yields a pair or when the initial listing throws.
        /// </summary>
        static async System.Threading.Tasks.Task<(ModrinthVersionFile Carrier, ModrinthVersionFile Dep)?> ResolveCompatiblePairAsync(
            string slugA, string slugB, string loaderA, string loaderB, string gv)
        {
            try
            {
                // A failure of this first listing reaches the outer catch and becomes null, so
                // callers never see an exception.
                var filesA = await ModrinthSource.GetVersionFilesAsync(AppServices.Http, slugA, gv, loaderA, System.Threading.CancellationToken.None).ConfigureAwait(false);
                foreach (var carrier in filesA)
                {
                    ModrinthVersionFile pinned = null;
                    foreach (var d in carrier.RequiredDeps)
                    {
                        // A dependency without a version id cannot be fetched by id, so it cannot
                        // be matched and is skipped.
                        if (string.IsNullOrEmpty(d.VersionId)) continue;
                        try
                        {
                            var f = await ModrinthSource.GetVersionFileByIdAsync(AppServices.Http, d.VersionId, System.Threading.CancellationToken.None).ConfigureAwait(false);
                            // Matching is a case-insensitive substring test, e.g. slugB
                            // "fabric-api" matches "fabric-api-0.92.jar". The first match wins,
                            // and a failed lookup for one dependency is swallowed so the rest are
                            // still tried.
                            if (f.FileName.IndexOf(slugB, System.StringComparison.OrdinalIgnoreCase) >= 0) { pinned = f; break; }
                        }
                        catch { }
                    }
                    // A pinned file that fails the compatibility check rejects this carrier
                    // outright instead of falling back to B's list, since the carrier asks for
                    // that exact version.
                    if (pinned != null)
                    {
                        if (await ModrinthSource.IsJarCompatibleWithMcAsync(AppServices.Http, pinned, gv, System.Threading.CancellationToken.None).ConfigureAwait(false))
                            return (carrier, pinned);
                        continue;
                    }
                    try
                    {
                        // B's list is fetched again for every carrier that had no pin, and a
                        // failure here skips only this carrier.
                        var filesB = await ModrinthSource.GetVersionFilesAsync(AppServices.Http, slugB, gv, loaderB, System.Threading.CancellationToken.None).ConfigureAwait(false);
                        var compat = filesB.FirstOrDefault(x => SupportsGameVersion(x, gv));
                        if (compat != null) return (carrier, compat);
                    }
                    catch { }
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// An empty GameVersions list counts as supporting every version; otherwise the match is
        /// exact and case-insensitive, so "1.20.1" matches "1.20.1" but not "1.20".
        /// </summary>
        static bool SupportsGameVersion(ModrinthVersionFile f, string gv)
            => f.GameVersions.Count == 0 || f.GameVersions.Any(v => string.Equals(v, gv, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Builds a selectable row: the title fills the star column and the optional trailing text
        /// sits in the auto column. Unselected rows get a faint translucent white (alpha 15 of
        /// 255).
        /// </summary>
        static Button MakeOptionRow(string title, string trailing, bool selected)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new TextBlock
            {
                Text = title, FontSize = 12,
                Foreground = (Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"],
                VerticalAlignment = VerticalAlignment.Center
            });
            // With a null or empty trailing text no second TextBlock is added, so the auto column
            // collapses to zero width.
            if (!string.IsNullOrEmpty(trailing))
            {
                var t = new TextBlock
                {
                    Text = trailing, FontSize = 11, Foreground = T2,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(t, 1);
                grid.Children.Add(t);
            }
            var b = new Button
            {
                Style = (Style)System.Windows.Application.Current.Resources["OptRowButton"],
                Content = grid,
                Background = selected ? null : new SolidColorBrush(Color.FromArgb(15, 255, 255, 255)),
                Margin = new Thickness(0, 0, 0, 6)
            };
            // The resource reference replaces the null Background from the initializer and follows
            // theme changes to AccentChipBrush.
            if (selected)
                b.SetResourceReference(Control.BackgroundProperty, "AccentChipBrush");
            AutomationProperties.SetName(b, title);
            return b;
        }

        // Category chips show slugs; show a Chinese label in their place.
        internal static string CategoryLabel(string slug) => slug switch
        {
            "全部" => "全部",
            "adventure" => "冒险", "decoration" => "装饰", "economy" => "经济", "equipment" => "装备",
            "food" => "食物", "gameplay" => "玩法", "library" => "库 / 前置", "magic" => "魔法",
            "management" => "管理", "minigame" => "小游戏", "optimization" => "优化", "social" => "社交",
            "storage" => "存储", "technology" => "科技", "transportation" => "运输", "utility" => "实用",
            "worldgen" => "世界生成",
            "realistic" => "写实", "semi-realistic" => "半写实", "fantasy" => "幻想", "cartoon" => "卡通",
            "vanilla-like" => "原版风", "simplistic" => "简约",
            "16x" => "16x", "32x" => "32x",
            _ => slug,
        };

        /// <summary>
        /// Bumping `_loadToken` makes any in-flight search's callback return at its token check, so
        /// old results cannot land in the new list. Clearing `_loadingMods` stops the old request
        /// from blocking this reload.
        /// </summary>
        void ReloadMods()
        {
            _offset = 0; _total = 0; _hits.Clear();
            _loadingMods = false; _loadToken++;
            if (_modList != null) _modList.Children.Clear();
            LoadMoreMods();
        }

        void LoadMoreMods()
        {
            // Only one page loads at a time; a call made while a page is loading is dropped, not
            // queued.
            if (_loadingMods || _modList == null) return;
            _loadingMods = true;
            // The generation and token are captured here and compared on return, to tell whether
            // the panel was navigated away or reloaded meanwhile.
            var gen = _generation;
            var token = _loadToken;
            // Only the first page replaces the list with the searching hint; later pages append
            // below existing rows.
            if (_offset == 0) { _modList.Children.Clear(); _modList.Children.Add(Hint("正在搜索…")); }
            // Query, category and offset are snapshotted so the background search uses their
            // values at call time even if the fields change before it runs.
            var query = _query; var category = _category; var offset = _offset;
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // When ToEnglishQuery yields null, the raw query is sent unchanged.
                    var effectiveQuery = ModLocalization.ToEnglishQuery(query) ?? query;
                    List<ModrinthHit> hits; int total;
                    if (_source == "curseforge")
                    {
                        // The loader filter applies only to mods; shader and resource pack
                        // searches pass an empty loader.
                        var loader = _browseProjectType == "mod" ? _loader : "";
                        var cf = await CurseForgeSource.SearchAsync(effectiveQuery, _gameVersion, loader,
                            category, offset, 20, System.Threading.CancellationToken.None,
                            _browseProjectType).ConfigureAwait(false);
                        // CurseForge hits are converted to ModrinthHit, with the numeric id as a
                        // string and an empty last field, so rows and downloads handle one type.
                        hits = cf.Hits.Select(
                            h => new ModrinthHit(h.Id.ToString(), h.Slug, h.Name, h.Summary, h.Downloads, h.ProjectType, h.IconUrl ?? "", "")).ToList();
                        total = cf.TotalCount;
                    }
                    else
                    {
                        (hits, total) = await ModrinthSource.SearchAsync(AppServices.Http, effectiveQuery,
                            _gameVersion, _browseProjectType == "mod" ? _loader : "", category, offset, 20, System.Threading.CancellationToken.None,
                            _browseProjectType).ConfigureAwait(false);
                    }
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // A changed token means a newer reload now owns `_loadingMods`, so this
                        // callback leaves it and the list untouched.
                        if (token != _loadToken) return;
                        _loadingMods = false;
                        // After navigation the loading flag is still cleared, but nothing is
                        // rendered.
                        if (gen != _generation || _modList == null) return; // navigated away
                        _total = total;
                        // On the first page this removes the searching hint added before the
                        // request.
                        if (_offset == 0) _modList.Children.Clear();
                        // An empty first page shows a not-found hint naming the game version.
                        // `_offset` then stays 0 and no footer is added.
                        if (hits.Count == 0 && _offset == 0)
                        {
                            _modList.Children.Add(Hint("没有找到适配 " + _gameVersion + " 的模组"));
                            return;
                        }
                        // Only the first page is reordered by name match; appending later pages out of
                        // order would visibly jump items the user may already be reading.
                        var ordered = offset == 0 ? RankByMatch(hits, query, effectiveQuery) : hits;
                        foreach (var hit in ordered)
                        {
                            _hits.Add(hit);
                            _modList.Children.Add(BuildModRow(hit));
                        }
                        // The offset advances by the count returned, not the page size, e.g. 20
                        // and then 37 if the second page held 17 hits.
                        _offset += hits.Count; RefreshFoot();
                    });
                }
                catch (System.Exception ex)
                {
                    // A failed first page shows the error message in the list. A failed later page
                    // keeps the existing rows and only clears the loading flag, so another load
                    // can be tried.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (token != _loadToken) return;
                        _loadingMods = false;
                        if (gen != _generation || _modList == null) return;
                        if (_offset == 0)
                        {
                            _modList.Children.Clear();
                            _modList.Children.Add(Hint("搜索失败:" + ex.Message));
                        }
                    });
                }
            });
        }

        // Compares the zh query and the translated en query against a hit's zh name, en title, and slug,
        // so either-language searches still surface the best match first.
        static System.Collections.Generic.List<ModrinthHit> RankByMatch(
            System.Collections.Generic.List<ModrinthHit> hits, string zhQuery, string enQuery)
        {
            // Null queries become empty strings; with both empty, the hits come back in API order.
            var zhQ = (zhQuery ?? "").Trim();
            var enQ = (enQuery ?? "").Trim();
            if (zhQ.Length == 0 && enQ.Length == 0) return hits;
            return hits.OrderByDescending(h =>
                {
                    var zhName = ModLocalization.ChineseName(h.Slug) ?? "";
                    var title = h.Title ?? "";
                    var slug = h.Slug ?? "";
                    // The score starts at 1 and is passed by ref to ScoreMatch for each of four
                    // name/query pairs, and its final value is the sort key. OrderByDescending is
                    // stable, so hits with equal scores keep their API order.
                    int best = 1;
                    void Update(string source, string query)
                    {
                        ScoreMatch(source, query, ref best);
                    }
                    Update(zhName, zhQ);
                    Update(title, enQ);
                    Update(slug, enQ);
                    // The title is also tested against the untranslated query, which covers users
                    // who typed an English name directly.
                    Update(title, zhQ);
                    return best;
                }).ToList();
        }

        /// <summary>
        /// The old footer is removed first, so exactly one footer stays as the list's last child
        /// after new rows are appended. For example, 40 hits of 40 shows the no-more hint, while 40
        /// of 120 shows the load-more hint.
        /// </summary>
        void RefreshFoot()
        {
            if (_modList == null) return;
            if (_modFoot != null) { _modList.Children.Remove(_modFoot); _modFoot = null; }
            // With no hits there is no footer; the not-found or error hint stands alone.
            if (_hits.Count == 0) return;
            _modFoot = _hits.Count >= _total ? Hint("没有更多了") : Hint("下拉加载更多…");
            _modList.Children.Add(_modFoot);
        }

        /// <summary>
        /// Lays out an icon, a text column that stretches, and an action column holding open-page
        /// and download buttons.
        /// </summary>
        Border BuildModRow(ModrinthHit hit)
        {
            var row = new Border
            {
                Style = (Style)System.Windows.Application.Current.Resources["GlassRowBorder"],
                Margin = new Thickness(0, 0, 0, 8)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(9),
                VerticalAlignment = VerticalAlignment.Center,
            };
            icon.SetResourceReference(Border.BackgroundProperty, "AccentChipSoftBrush");
            LoadIcon(icon, hit.IconUrl, hit.Title);
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            var textPanel = new StackPanel { Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            var zhName = ModLocalization.ChineseName(hit.Slug);
            // When ChineseName equals the title, it is treated as having no translation, so the
            // name appears once without a duplicate English sub-name.
            if (string.Equals(zhName, hit.Title, System.StringComparison.Ordinal)) zhName = null;   // no real translation
            // Name row: primary name, with the English sub‑name to its right.
            var nameGrid = new Grid();
            nameGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            nameGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var nameBlock = new TextBlock
            {
                Text = zhName ?? hit.Title,
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"],
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameGrid.Children.Add(nameBlock);
            if (zhName != null)
            {
                var enName = new TextBlock
                {
                    Text = hit.Title, FontSize = 10.5,
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Foreground = (Brush)System.Windows.Application.Current.Resources["TextSecondaryBrush"],
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap
                };
                Grid.SetColumn(enName, 1);
                nameGrid.Children.Add(enName);
            }
            textPanel.Children.Add(nameGrid);

            // Keeps the first ten characters, the date part of an ISO-8601 timestamp; shorter
            // strings are shown as-is, and an empty one drops the date segment below.
            var date = hit.DateModified.Length >= 10 ? hit.DateModified.Substring(0, 10) : hit.DateModified;
            var src = _source == "curseforge" ? "CurseForge" : "Modrinth";
            textPanel.Children.Add(new TextBlock
            {
                Text = date.Length > 0
                    ? FormatCount(hit.Downloads) + " 下载 · " + date + " · " + src
                    : FormatCount(hit.Downloads) + " 下载 · " + src,
                FontSize = 10.5,
                Foreground = T2,
                Opacity = 0.66
            });
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var openBtn = new Button
            {
                Style = (Style)System.Windows.Application.Current.Resources["ChipButton"],
                Width = 28, Height = 28,
                Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
                Padding = new Thickness(0), Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = _source == "curseforge" ? "在 CurseForge 打开" : "在 Modrinth 打开",
                Content = new TextBlock
                {
                    Text = "\uE8A7", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 12,
                    Foreground = (Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"],
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            AutomationProperties.SetName(openBtn, (_source == "curseforge" ? "在 CurseForge 打开 " : "在 Modrinth 打开 ") + hit.Title);
            // `_source` and `_browseProjectType` are read when the button is clicked, not when the
            // row was built.
            openBtn.Click += (_, _) => OpenProjectPage(_source, hit.Slug, _browseProjectType);
            actions.Children.Add(openBtn);

            var dl = new Button
            {
                Style = (Style)System.Windows.Application.Current.Resources["ChipButton"],
                Width = 28, Height = 28,
                Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
                Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
            };
            // The button is passed along so the download can update its glyph and state later.
            dl.Click += (_, _) => DownloadItem(hit, dl);
            actions.Children.Add(dl);
            Grid.SetColumn(actions, 2);
            grid.Children.Add(actions);
            // The initial state comes from current downloads and install records, so a row rebuilt
            // mid-download still shows its spinner.
            ApplyDownloadButton(dl, hit.ProjectId, hit.Title, BrowseKind(), DestDirForKind(BrowseKind()));

            row.Child = grid;
            return row;
        }

        /// <summary>
        /// Any project type other than shader or resourcepack, including unknown ones, is treated
        /// as a mod.
        /// </summary>
        string BrowseKind() => _browseProjectType switch
        {
            "shader" => "shader",
            "resourcepack" => "resourcepack",
            _ => "mod",
        };

        /// <summary>
        /// Shader packs and resource packs go in named subfolders of the instance directory; mods
        /// go to ModsDir.
        /// </summary>
        string DestDirForKind(string kind) => kind switch
        {
            "shader" => System.IO.Path.Combine(InstDir(), "shaderpacks"),
            "resourcepack" => System.IO.Path.Combine(InstDir(), "resourcepacks"),
            _ => ModsDir(),
        };

        void OpenProjectPage(string source, string slug, string projectType)
        {
            try
            {
                // UseShellExecute hands the URL to the default browser; any failure is shown as a
                // toast instead of thrown.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    source == "curseforge" ? CurseForgeSource.ProjectPageUrl(slug, projectType) : ModrinthSource.ProjectPageUrl(slug, projectType))
                { UseShellExecute = true });
            }
            catch (System.Exception ex) { Toast("打开网页失败:" + ex.Message, null); }
        }

        void ApplyDownloadButton(Button button, string projectId, string title, string kind, string destDir)
        {
            // A spinner being replaced is stopped first so it does not keep animating after
            // leaving the button.
            if (button.Content is Spinner s) s.Stop();
            // Precedence is: an active download shows a disabled spinner, a failed one a disabled
            // "!", an installed item a disabled check, and otherwise an enabled download glyph.
            // The ToolTip is only set in the last two branches.
            if (_itemDownloads.TryGetValue(projectId, out var state) && !state.Failed)
            {
                var spin = new Spinner((Brush)System.Windows.Application.Current.Resources["GreenBrush"]);
                spin.Start(); button.Content = spin; button.IsEnabled = false; AutomationProperties.SetName(button, "正在下载 " + title);
            }
            else if (state != null && state.Failed)
            { button.Content = Glyph("!", (Brush)System.Windows.Application.Current.Resources["DangerBrush"]); button.IsEnabled = false; AutomationProperties.SetName(button, "下载失败 " + title); }
            else if (ContentRecordStore.IsInstalled(InstDir(), kind, projectId, destDir))
            {
                button.Content = Glyph("✓", (Brush)System.Windows.Application.Current.Resources["GreenBrush"]); button.IsEnabled = false; button.ToolTip = "已安装"; AutomationProperties.SetName(button, "已安装 " + title);
            }
            else
            { button.Content = Glyph("⬇", (Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"]); button.IsEnabled = true; button.ToolTip = null; AutomationProperties.SetName(button, "下载 " + title); }
        }

        static TextBlock Glyph(string text, Brush brush) => new TextBlock
        {
            Text = text, FontSize = 12, Foreground = brush,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };

        void DownloadItem(ModrinthHit hit, Button button)
        {
            var kind = BrowseKind();
            var destDir = DestDirForKind(kind);
            // A click is ignored if this project already has a state entry (active or failed) or
            // is already recorded as installed.
            if (_itemDownloads.ContainsKey(hit.ProjectId)) return;
            if (ContentRecordStore.IsInstalled(InstDir(), kind, hit.ProjectId, destDir)) return;
            var state = new ItemDownloadState
            {
                ProjectId = hit.ProjectId, Kind = kind, Source = _source,
                DestDir = destDir, Title = hit.Title, Button = button
            };
            // The state is registered before any background work, so the spinner shows at once and
            // repeated clicks hit the guard above.
            _itemDownloads[hit.ProjectId] = state;
            ApplyDownloadButton(button, hit.ProjectId, hit.Title, kind, destDir);
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    if (_source == "curseforge")
                    {
                        await DownloadCurseForgeAsync(hit, state).ConfigureAwait(false);
                        // DownloadCurseForgeAsync finishes its own enqueuing; ReconcileDownload
                        // then runs on the UI thread.
                        await Dispatcher.InvokeAsync(() => ReconcileDownload(state));
                    }
                    else
                    {
                        if (kind == "mod")
                        {
                            // For Modrinth mods, PlanAsync returns the files to fetch. Each one is
                            // enqueued with its expected hash and recorded for the instance.
                            var plan = await ModInstaller.PlanAsync(AppServices.Http, hit.ProjectId, _gameVersion, _loader, destDir, System.Threading.CancellationToken.None).ConfigureAwait(false);
                            state.MainFileName = plan.MainFileName;
                            foreach (var it in plan.Items)
                            {
                                var rec = AppServices.Queue.Enqueue(new DownloadTaskRecord { Name = System.IO.Path.GetFileName(it.DestPath), Kind = "file", SourceUrl = it.Url, DestPath = it.DestPath, ExpectedHash = it.ExpectedHash });
                                DownloadFocus.Register(rec.TaskId, "version-detail");
                                state.TaskIds.Add(rec.TaskId);
                                // MainTaskIds collects tasks whose file name equals the plan's
                                // main file name, compared ordinal and case-sensitive.
                                if (System.IO.Path.GetFileName(it.DestPath) == plan.MainFileName) state.MainTaskIds.Add(rec.TaskId);
                                // Recorded for the download-manifest export's mod list.
                                AppServices.RecordModInstall(InstDir(), it.Url, System.IO.Path.GetFileName(it.DestPath), it.ExpectedHash);
                            }
                        }
                        else
                        {
                            // Non-mod content takes the latest file with no loader filter. Its
                            // single task is both a task and the main task, and an empty Sha1
                            // becomes a null expected hash.
                            var file = await ModrinthSource.GetLatestVersionFileAsync(AppServices.Http, hit.ProjectId, _gameVersion, "", System.Threading.CancellationToken.None).ConfigureAwait(false);
                            state.MainFileName = file.FileName;
                            var rec = AppServices.Queue.Enqueue(new DownloadTaskRecord { Name = file.FileName, Kind = "file", SourceUrl = file.Url, DestPath = System.IO.Path.Combine(destDir, file.FileName), ExpectedHash = string.IsNullOrEmpty(file.Sha1) ? null : file.Sha1 });
                            DownloadFocus.Register(rec.TaskId, "version-detail");
                            state.TaskIds.Add(rec.TaskId);
                            state.MainTaskIds.Add(rec.TaskId);
                        }
                        await Dispatcher.InvokeAsync(() => ReconcileDownload(state));
                    }
                }
                catch (System.Exception ex)
                {
                    // On failure the state entry is removed so a retry is allowed, the button is
                    // redrawn and flashed, and a toast shows the message.
                    WidgetWindow.Boot("[content] download failed: " + hit.Title + " · " + ex.Message);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _itemDownloads.Remove(hit.ProjectId);
                        if (state.Button != null) { ApplyDownloadButton(state.Button, hit.ProjectId, hit.Title, kind, destDir); FlashFailure(state.Button, hit.ProjectId, hit.Title, kind, destDir); }
                        Toast("下载失败:" + ex.Message, null);
                    });
                }
            });
        }

        async System.Threading.Tasks.Task DownloadCurseForgeAsync(ModrinthHit hit, ItemDownloadState state)
        {
            // A missing configuration or an unparseable project id throws; DownloadItem's catch
            // turns either into a toast.
            if (!CurseForgeSource.IsConfigured)
                throw new System.InvalidOperationException("CurseForge 未启用（构建时未注入 API Key）");
            if (!int.TryParse(hit.ProjectId, out var projectId))
                throw new System.InvalidOperationException("CurseForge 项目 id 无效");
            var loader = state.Kind == "mod" ? _loader : "";
            var files = await CurseForgeSource.GetFilesAsync(projectId, _gameVersion, loader, System.Threading.CancellationToken.None).ConfigureAwait(false);
            // Only files with a non-blank download URL can be fetched directly. If none exists,
            // the error tells the user to download from the CurseForge page instead.
            var main = files.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.DownloadUrl));
            if (main == null) throw new System.InvalidOperationException("作者未授权第三方下载，请点网页按钮到 CurseForge 下载");
            state.MainFileName = main.FileName;
            // The install record for the main file is written before anything is enqueued.
            ContentRecordStore.Record(InstDir(), "curseforge", state.ProjectId, main.FileName, state.Kind, main.Sha1);
            // One case-insensitive name set is shared by the main file and every dependency passed
            // to EnqueueCfFile.
            var names = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            EnqueueCfFile(state, main, names, true);
            if (state.Kind == "mod")
            {
                var deps = await CurseForgeSource.GetDependenciesAsync(projectId, main.Id, System.Threading.CancellationToken.None).ConfigureAwait(false);
                // Only dependencies whose RelationType equals 3 are fetched, each with the first
                // downloadable file for the same game version and loader. A failure on one
                // dependency is swallowed, leaving the main file and the others queued.
                foreach (var d in deps.Where(d => d.RelationType == 3))
                {
                    try
                    {
                        var depFile = (await CurseForgeSource.GetFilesAsync(d.ModId, _gameVersion, loader, System.Threading.CancellationToken.None).ConfigureAwait(false)).FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.DownloadUrl));
                        if (depFile != null) EnqueueCfFile(state, depFile, names, false);
                    }
                    catch { }
                }
            }
        }
    }
}
