#!/usr/bin/env bash
# 由 行业清单库.sql 生成随附的明文库：合并库 行业清单库.db 与单库文件 清单库/gd_jz_2018.db（只含该库的行）。
set -euo pipefail
cd "$(dirname "$0")"
rm -f 行业清单库.db 清单库/gd_jz_2018.db
sqlite3 行业清单库.db < 行业清单库.sql
sqlite3 清单库/gd_jz_2018.db < 行业清单库.sql
sqlite3 清单库/gd_jz_2018.db "DELETE FROM items WHERE library_id <> 'gd-jz-2018'; DELETE FROM categories WHERE library_id <> 'gd-jz-2018'; DELETE FROM libraries WHERE id <> 'gd-jz-2018'; VACUUM;"
