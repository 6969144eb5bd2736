#!/usr/bin/env bash
# 安装构建、测试与示例所需的 Debian 包，启动 cupsd 并添加测试打印机。以 root 运行；可重复运行。
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y --no-install-recommends \
    procps gcc libc6-dev libcups2-dev cups cups-client libgdiplus qpdf ghostscript \
    libreoffice-writer-nogui libreoffice-calc-nogui libreoffice-impress-nogui fonts-noto-cjk

# 打印机写入文件（file: 设备），测试可读回打印内容。
conf=/etc/cups/cups-files.conf
if ! grep -q '^FileDevice Yes' "$conf"; then
    echo 'FileDevice Yes' >> "$conf"
    pkill -x cupsd || true
    sleep 1
fi
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 1 30); do lpstat -r >/dev/null 2>&1 && break; sleep 1; done
lpstat -r

out=/var/spool/batchprintcn
mkdir -p "$out"
model=drv:///sample.drv/generic.ppd
# BatchPrintCN_File：每个作业的 PostScript 写入 $out/BatchPrintCN_File.ps（后一作业覆盖前一作业）。
# 默认纸张设为 A4：Linux 上 System.Drawing 把 A4 报成 PaperKind.Custom，按 PaperKind 选纸选不中时沿用打印机默认纸张。
lpadmin -p BatchPrintCN_File -E -v "file://$out/BatchPrintCN_File.ps" -m "$model" -o PageSize=A4
# BatchPrintCN_Hold：停用的打印机，作业留在队列里（供取消作业测试）。
lpadmin -p BatchPrintCN_Hold -E -v file:///dev/null -m "$model" -o PageSize=A4
cupsdisable BatchPrintCN_Hold
# 目的地带 Duplex 选项时 System.Drawing 才报 CanDuplex=true 并把双面设置交给 CUPS。
for p in BatchPrintCN_File BatchPrintCN_Hold; do lpoptions -p "$p" -o Duplex=None >/dev/null; done
lpstat -p
