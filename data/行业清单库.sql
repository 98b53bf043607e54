-- 行业清单库（明文 SQLite）：随主程序发布的库索引数据与两个示例库的目录、清单项。
-- 生成：sqlite3 行业清单库.db < 行业清单库.sql；单库文件 清单库/gd_jz_2018.db 由同一脚本的该库部分生成（见 build-libs.sh）。
CREATE TABLE libraries (id TEXT PRIMARY KEY, name TEXT NOT NULL, province TEXT, industry TEXT, book_name TEXT);
CREATE TABLE categories (id TEXT PRIMARY KEY, library_id TEXT NOT NULL, parent_id TEXT, name TEXT, section_number TEXT, node_level INTEGER, sort_order REAL);
CREATE TABLE items (id TEXT PRIMARY KEY, library_id TEXT NOT NULL, category_id TEXT, project_code TEXT, project_name TEXT, project_feature TEXT, unit TEXT, work_desc TEXT, calculation_rule TEXT, section_number TEXT, factor TEXT, factor_type TEXT, factor_source TEXT);
CREATE INDEX idx_items_lib ON items(library_id, category_id);
CREATE INDEX idx_categories_lib ON categories(library_id);

INSERT INTO libraries VALUES ('gd-jz-2018', '广东省房屋建筑与装饰工程清单(2018)', '广东省', '建筑', '房屋建筑与装饰工程');
INSERT INTO categories VALUES ('gd-jz-2018-A', 'gd-jz-2018', NULL, '土石方工程', 'A', 1, 1);
INSERT INTO categories VALUES ('gd-jz-2018-A1', 'gd-jz-2018', 'gd-jz-2018-A', '土方工程', 'A.1', 2, 1);
INSERT INTO categories VALUES ('gd-jz-2018-E', 'gd-jz-2018', NULL, '混凝土及钢筋混凝土工程', 'E', 1, 2);
INSERT INTO categories VALUES ('gd-jz-2018-E2', 'gd-jz-2018', 'gd-jz-2018-E', '现浇混凝土柱', 'E.2', 2, 1);
INSERT INTO categories VALUES ('gd-jz-2018-E3', 'gd-jz-2018', 'gd-jz-2018-E', '现浇混凝土梁', 'E.3', 2, 2);
INSERT INTO items VALUES ('gd-jz-2018-1', 'gd-jz-2018', 'gd-jz-2018-A1', '010101001', '平整场地', '1.土壤类别 2.弃土运距', 'm2', '土方挖填、场地找平、运输', '按设计图示尺寸以建筑物首层建筑面积计算', 'A.1', '', '', '');
INSERT INTO items VALUES ('gd-jz-2018-2', 'gd-jz-2018', 'gd-jz-2018-A1', '010101002', '挖一般土方', '1.土壤类别 2.挖土深度', 'm3', '排地表水、土方开挖、运输', '按设计图示尺寸以体积计算', 'A.1', '', '', '');
INSERT INTO items VALUES ('gd-jz-2018-3', 'gd-jz-2018', 'gd-jz-2018-E2', '010502001', '矩形柱', '1.混凝土种类 2.混凝土强度等级', 'm3', '模板及支架、混凝土浇筑、养护', '按设计图示尺寸以体积计算', 'E.2', '', '', '');
INSERT INTO items VALUES ('gd-jz-2018-4', 'gd-jz-2018', 'gd-jz-2018-E3', '010503002', '矩形梁', '1.混凝土种类 2.混凝土强度等级', 'm3', '模板及支架、混凝土浇筑、养护', '按设计图示尺寸以体积计算，梁头并入梁体积', 'E.3', '', '', '');
INSERT INTO items VALUES ('gd-jz-2018-5', 'gd-jz-2018', 'gd-jz-2018-E3', '010503004', '圈梁', '1.混凝土种类 2.混凝土强度等级', 'm3', '模板及支架、混凝土浇筑、养护', '按设计图示尺寸以体积计算，伸入墙内的梁头按 1.05 计入', 'E.3', '1.05', 'geometry', '伸入墙内的梁头按 1.05 计入');

INSERT INTO libraries VALUES ('gb-sz-2013', '市政工程工程量计算规范(2013)', '全国', '市政', '市政工程');
INSERT INTO categories VALUES ('gb-sz-2013-B', 'gb-sz-2013', NULL, '道路工程', 'B', 1, 1);
INSERT INTO categories VALUES ('gb-sz-2013-B2', 'gb-sz-2013', 'gb-sz-2013-B', '道路基层', 'B.2', 2, 1);
INSERT INTO items VALUES ('gb-sz-2013-1', 'gb-sz-2013', 'gb-sz-2013-B2', '040202001', '路床(槽)整形', '1.部位 2.范围', 'm2', '放样、整修路拱、碾压成型', '按设计道路底基层图示尺寸以面积计算', 'B.2', '', '', '');
